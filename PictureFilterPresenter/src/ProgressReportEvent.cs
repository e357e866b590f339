/*
 * Event data describing the progress of a named process as a count of finished steps out of a
 * total, all set once by the constructor.
 */
using System;

namespace PictureFilterPresenter
{
	public class ProgressReportEvent : EventArgs
	{
		// Fields
		readonly string m_Process = string.Empty;
		readonly int m_FinishedSteps;
		readonly int m_TotalSteps;

		// Constructors
		public ProgressReportEvent(string process, int steps, int total)
		{
			m_Process = process;
			m_FinishedSteps = steps;
			m_TotalSteps = total;
		}

		// Properties
		public string Process
		{
			get { return m_Process; }
		}

		public int FinishedSteps
		{
			get { return m_FinishedSteps; }
		}

		public int TotalSteps
		{
			get { return m_TotalSteps; }
		}
	}
}
