/*
 * Carries one render notification: its event type and message, plus optionally the job row,
 * progress, render status and elapsed render time. Fields not set by the chosen constructor keep
 * their defaults, and only Progress can be changed after construction.
 */
using System;
using Sony.Vegas;

namespace QuanoDor.SoltaDor
{

	public class RenderEventArgs : EventArgs {
        private string message;
        private JobsDataSet.JobsRow job;
        /// <summary>
        /// Holds -1 cast to RenderStatus unless the constructor that takes a status sets it.
        /// </summary>
        private Sony.Vegas.RenderStatus status = (Sony.Vegas.RenderStatus)(-1);
        private TimeSpan renderTime = TimeSpan.Zero;
		private int progress;
        private RenderEventType renderEventType = RenderEventType.Unknown;

        public string Message {
            get {
                return this.message;
            }
        }

        public JobsDataSet.JobsRow Job {
            get {
                return this.job;
            }
        }

        public Sony.Vegas.RenderStatus Status {
            get {
                return this.status;
            }
        }

        public TimeSpan RenderTime {
            get {
                return this.renderTime;
            }
        }

        public RenderEventType RenderEventType {
            get {
                return this.renderEventType;
            }
        }

		/// <summary>
		/// The only settable member, so progress can be updated on an existing instance.
		/// </summary>
		public int Progress 
		{
			get { return progress; }
			set { progress = value; }
		}

		/// <summary>
		/// Job stays null, progress 0, renderTime zero and status -1 with this constructor.
		/// </summary>
		public RenderEventArgs(RenderEventType type, string message) {
			this.renderEventType = type;
			this.message = message;
        }

		public RenderEventArgs(RenderEventType type, string message, JobsDataSet.JobsRow job, int progress) {
			this.renderEventType = type;
			this.message = message;
            this.job = job;
			this.progress = progress;
        }

		public RenderEventArgs(RenderEventType type, string message, JobsDataSet.JobsRow job) {
			this.renderEventType = type;
			this.message = message;
            this.job = job;
        }

        public RenderEventArgs(RenderEventType type, string message, JobsDataSet.JobsRow job, Sony.Vegas.RenderStatus status, TimeSpan renderTime) {
			this.renderEventType = type;
			this.message = message;
            this.job = job;
            this.status = status;
            this.renderTime = renderTime;
        }
    }
}
