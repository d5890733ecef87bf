/*
 * Carries one work's data: the untyped work object, its id, code and caption, planned and actual
 * dates, duration texts and diagnostics, and the ids of linked objects.
 */
using System;
using System.Collections.Generic;

namespace CadLib5dPlugin.Works
{
  internal sealed class WorkScheduleWorkInfo
  {
    public object Work { get; set; }

    public int WorkId { get; set; }

    public string WorkCode { get; set; }

    public string Caption { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public DateTime? ActualStartDate { get; set; }

    public DateTime? ActualEndDate { get; set; }

    public string DurationSource { get; set; }

    public string ActualDurationSource { get; set; }

    public string DurationDiagnostics { get; set; }

    public string ActualDurationDiagnostics { get; set; }

    /// <summary>
    /// Starts as an empty list, so ids can be added without a null check unless the property is
    /// reassigned to null.
    /// </summary>
    public List<int> ObjectIds { get; set; } = new List<int>();

    /// <summary>
    /// Both durations default to one day rather than zero when no value is assigned.
    /// </summary>
    public double DurationDays { get; set; } = 1d;

    public double ActualDurationDays { get; set; } = 1d;
  }
}
