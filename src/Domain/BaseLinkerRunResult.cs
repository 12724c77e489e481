/*
 * Carries the counts from one processing run, a busy flag and error messages; Errors is created
 * with the object, so callers can add to it directly.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

public class BaseLinkerRunResult
{
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public bool IsBusy { get; set; }
    public IList<string> Errors { get; } = new List<string>();
}
