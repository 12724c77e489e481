/*
 * Records a named method under a kind; KindId stores the kind as an integer, and Kind exposes it
 * as a MethodKind.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

public class BaseLinkerMethod : BaseEntity
{
    public int KindId { get; set; }
    public string MethodKey { get; set; }
    public string Name { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public MethodKind Kind { get => (MethodKind)KindId; set => KindId = (int)value; }
}
