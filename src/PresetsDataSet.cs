/*
 * Defines a typed DataSet with a single table, Jobs, whose constructor fixes eleven columns and
 * their types. The table creates its rows as JobsRow, so each column can be read through a
 * read-only typed property. The dataset's constructor creates the table and adds it to the set, so
 * Jobs is never null and always belongs to this dataset.
 */
using System;
using System.Data;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// Job presets: a row names sources, renders and selections that JobQueue.AddJobPresetToQueue
	/// expands into jobs.
	/// </summary>
	public class PresetsDataSet : DataSet
	{
		private JobsDataTable jobs;

		public PresetsDataSet()
		{
			DataSetName = "PresetsDataSet";
			jobs = new JobsDataTable();
			Tables.Add(jobs);
		}

		public JobsDataTable Jobs
		{
			get { return jobs; }
		}

		public class JobsDataTable : DataTable
		{
			public JobsDataTable() : base("Jobs")
			{
				Columns.Add("Source", typeof(string));
				Columns.Add("SearchFolders", typeof(bool));
				foreach(string name in new string[] { "Output", "ReplaceMode", "Renderer", "Selection", "Leader",
					"Trailer", "Effects" })
					Columns.Add(name, typeof(string));
				Columns.Add("IncludeMarkers", typeof(bool));
				Columns.Add("StretchVideo", typeof(bool));
			}

			protected override Type GetRowType()
			{
				return typeof(JobsRow);
			}

			/// <summary>
			/// NewRow and rows loaded into the table are built here, so each row can be cast to
			/// JobsRow.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new JobsRow(builder);
			}
		}

		public class JobsRow : DataRow
		{
			internal JobsRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// Each getter casts the stored value directly, and casting DBNull throws
			/// InvalidCastException, so a column must hold a value before its property is read.
			/// </summary>
			public string Source { get { return (string)this["Source"]; } }
			public bool SearchFolders { get { return (bool)this["SearchFolders"]; } }
			public string Output { get { return (string)this["Output"]; } }
			public string ReplaceMode { get { return (string)this["ReplaceMode"]; } }
			public string Renderer { get { return (string)this["Renderer"]; } }
			public string Selection { get { return (string)this["Selection"]; } }
			public string Leader { get { return (string)this["Leader"]; } }
			public string Trailer { get { return (string)this["Trailer"]; } }
			public string Effects { get { return (string)this["Effects"]; } }
			public bool IncludeMarkers { get { return (bool)this["IncludeMarkers"]; } }
			public bool StretchVideo { get { return (bool)this["StretchVideo"]; } }
		}
	}
}
