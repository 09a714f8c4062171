/*
 * Immutable settings; Validate returns a copy that clamps RefreshSeconds to 5–60 (2 becomes 5) and
 * turns any language other than "en" into "fr".
 */
using System.Text.Json;
namespace FenlaTra.Core;

public sealed record AppSettings(bool AutomaticRefresh = true, int RefreshSeconds = 10, string Language = "fr"){public AppSettings Validate()=>this with{RefreshSeconds=Math.Clamp(RefreshSeconds,5,60),Language=Language=="en"?"en":"fr"};}
