using System;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// State of a row on the summary page; each value is the index of its image in the list.
	/// </summary>
	public enum ProcessingType
	{
		PENDING = 0,
		PROCESSING = 1,
		COMPLETED = 2,
		FAILED = 3
	}
}
