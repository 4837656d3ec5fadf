/*
 * Holds the render queue as a typed DataSet: JobsDataSet owns one JobsDataTable, whose rows are
 * JobsRow objects with a typed property per column. The table builds twelve non-null columns in a
 * fixed order, and the positional AddJobsRow passes its values in that same order, so the two must
 * change together. GetRowType and NewRowFromBuilder make each row the table creates, through
 * NewRow or Rows.Add, a JobsRow, which is what lets the indexer and NewJobsRow cast.
 */
using System;
using System.Data;

namespace QuanoDor.SoltaDor
{
	/// <summary>
	/// The render queue: one Jobs table with a row for each job. No column allows null, so a
	/// queue file of the older layout fails to load with a ConstraintException.
	/// </summary>
	public class JobsDataSet : DataSet
	{
		private JobsDataTable jobs;

		public JobsDataSet()
		{
			DataSetName = "JobsDataSet";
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
				foreach(string name in new string[] { "Source", "Output", "ReplaceMode", "Renderer", "Template",
					"Selection", "Leader", "Trailer", "Effects" })
					Columns.Add(name, typeof(string)).AllowDBNull = false;
				Columns.Add("IncludeMarkers", typeof(bool)).AllowDBNull = false;
				Columns.Add("StretchVideo", typeof(bool)).AllowDBNull = false;
				Columns.Add("JobGuid", typeof(string)).AllowDBNull = false;
				// Each job's guid must differ; adding a row whose guid is already in the table
				// throws a ConstraintException.
				JobGuidColumn.Unique = true;
			}

			public DataColumn JobGuidColumn
			{
				get { return Columns["JobGuid"]; }
			}

			public JobsRow this[int index]
			{
				get { return (JobsRow)Rows[index]; }
			}

			public JobsRow NewJobsRow()
			{
				return (JobsRow)NewRow();
			}

			/// <summary>
			/// A row from NewJobsRow must have every column set before it is added here, since no
			/// column allows null.
			/// </summary>
			public void AddJobsRow(JobsRow row)
			{
				Rows.Add(row);
			}

			public JobsRow AddJobsRow(string source, string output, string replaceMode, string renderer,
				string template, string selection, string leader, string trailer, string effects,
				bool includeMarkers, bool stretchVideo, string jobGuid)
			{
				// Rows.Add fills the columns by position, so source lands in Source and jobGuid,
				// the twelfth value, in JobGuid.
				return (JobsRow)Rows.Add(source, output, replaceMode, renderer, template, selection, leader,
					trailer, effects, includeMarkers, stretchVideo, jobGuid);
			}

			protected override Type GetRowType()
			{
				return typeof(JobsRow);
			}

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
			/// The getters cast the cell directly, so reading a column of a fresh row that still
			/// holds DBNull throws InvalidCastException.
			/// </summary>
			public string Source { get { return (string)this["Source"]; } set { this["Source"] = value; } }
			public string Output { get { return (string)this["Output"]; } set { this["Output"] = value; } }
			public string ReplaceMode { get { return (string)this["ReplaceMode"]; } set { this["ReplaceMode"] = value; } }
			public string Renderer { get { return (string)this["Renderer"]; } set { this["Renderer"] = value; } }
			public string Template { get { return (string)this["Template"]; } set { this["Template"] = value; } }
			public string Selection { get { return (string)this["Selection"]; } set { this["Selection"] = value; } }
			public string Leader { get { return (string)this["Leader"]; } set { this["Leader"] = value; } }
			public string Trailer { get { return (string)this["Trailer"]; } set { this["Trailer"] = value; } }
			public string Effects { get { return (string)this["Effects"]; } set { this["Effects"] = value; } }
			public bool IncludeMarkers { get { return (bool)this["IncludeMarkers"]; } set { this["IncludeMarkers"] = value; } }
			public bool StretchVideo { get { return (bool)this["StretchVideo"]; } set { this["StretchVideo"] = value; } }
			public string JobGuid { get { return (string)this["JobGuid"]; } set { this["JobGuid"] = value; } }
		}
	}
}
