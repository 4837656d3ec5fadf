/*
 * Carries one job-added notification: either a single row, with Action Added and Count 1 by
 * default, or a group outcome with a count and an action but no row.
 */
using System;

namespace QuanoDor.SoltaDor
{
	public class JobAddedEventArgs : EventArgs
	{

		private JobsDataSet.JobsRow job;
		private JobAddedAction action = JobAddedAction.Added;
		private int count = 1;

		public JobsDataSet.JobsRow Job
		{
			get { return job; }
		}

		public JobAddedAction Action
		{
			get { return action; }
		}

		public int Count
		{
			get { return count; }
		}

		public JobAddedEventArgs(JobsDataSet.JobsRow job)
		{
			this.job = job;
		}

		public JobAddedEventArgs(int count, JobAddedAction action)
		{
			this.action = action;
			this.count = count;
		}
	}
}
