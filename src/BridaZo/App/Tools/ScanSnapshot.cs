/*
 * A settable data holder for one scan: creation and definitions text, problem and flagged lists,
 * and a string-to-string signature map, with Schema defaulting to 1.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BridaZo.App.Tools;

public sealed class ScanSnapshot
{
    public int Schema { get; set; } = 1;
    public string Created { get; set; } = "";
    public string Definitions { get; set; } = "";
    public List<string> Problems { get; set; } = new();
    public Dictionary<string, string> Signatures { get; set; } = new();
    public List<string> Flagged { get; set; } = new();
}
