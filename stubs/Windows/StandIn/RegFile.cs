// Stand-in for Windows: the registry, kept in registry.reg (the Windows .reg text format) in the
// machine folder.
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace WindowsStandIn;

/// <summary>
/// The whole registry as one .reg file: <c>Windows Registry Editor Version 5.00</c>, then
/// <c>[HKEY_LOCAL_MACHINE\...]</c> sections, each followed by its values: <c>"Name"="text"</c>
/// (or <c>@=</c> for the default value; <c>\\</c> and <c>\"</c> escape), <c>dword:0000000a</c>,
/// <c>qword:000000000000000a</c> or <c>hex(b):</c> (8 bytes), <c>hex(2):</c> (expandable string)
/// and <c>hex(7):</c> (string list) as UTF-16LE bytes, <c>hex:</c> (binary). Hex data may go on
/// over lines ending in a backslash; lines starting with <c>;</c> are comments. A key exists when
/// it has a section or a section below it. Paths and value names match without regard to case.
/// Loaded afresh for every registry call, and written back whole after a change.
/// </summary>
internal sealed class RegFile
{
    /// <summary>The first line of every .reg file this reads and writes.</summary>
    public const string Header = "Windows Registry Editor Version 5.00";

    private const string FileName = "registry.reg";

    /// <summary>One value: its name ("" for the default), kind and data (int, long, string, string[] or byte[]).</summary>
    public sealed record Value(string Name, RegistryValueKind Kind, object Data);

    private sealed record Key(string Path, List<Value> Values);

    private readonly List<Key> _keys = [];
    private readonly string _path;
    private Encoding _encoding = new UTF8Encoding(false);
    private string _newLine = "\r\n";

    private RegFile(string path) => _path = path;

    /// <summary>
    /// Reads registry.reg from the machine folder; a missing file is an empty registry. Throws
    /// <see cref="DirectoryNotFoundException"/> without a machine folder and
    /// <see cref="FormatException"/> for a line it cannot read.
    /// </summary>
    public static RegFile Load()
    {
        var file = new RegFile(MachineFolder.File(FileName));
        if (File.Exists(file._path)) file.Parse(File.ReadAllBytes(file._path));
        return file;
    }

    /// <summary>Whether the key at the full path <paramref name="path"/> (hive included) exists.</summary>
    public bool Exists(string path) =>
        path.IndexOf('\\') < 0 || _keys.Any(k => IsSameOrBelow(k.Path, path));

    /// <summary>The names of the keys directly below <paramref name="path"/>, as first written.</summary>
    public string[] SubKeyNames(string path) =>
        _keys.Where(k => k.Path.Length > path.Length + 1 && IsSameOrBelow(k.Path, path))
            .Select(k => k.Path[(path.Length + 1)..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>The names of the values of the key at <paramref name="path"/>, as first written.</summary>
    public string[] ValueNames(string path) => Find(path)?.Values.Select(v => v.Name).ToArray() ?? [];

    /// <summary>The value <paramref name="name"/> of the key at <paramref name="path"/>, or null.</summary>
    public Value? Get(string path, string name) =>
        Find(path)?.Values.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Sets a value, adding a section for the key when it has none of its own yet.</summary>
    public void Set(string path, Value value)
    {
        var key = Find(path);
        if (key is null) _keys.Add(key = new(path, []));
        var at = key.Values.FindIndex(v => string.Equals(v.Name, value.Name, StringComparison.OrdinalIgnoreCase));
        if (at < 0) key.Values.Add(value);
        else key.Values[at] = value;
    }

    /// <summary>Removes a value; false when there was none of that name.</summary>
    public bool Delete(string path, string name) =>
        Find(path)?.Values.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;

    /// <summary>Writes the whole registry back to registry.reg, in the encoding and line ends it was read with.</summary>
    public void Save()
    {
        var text = new StringBuilder(Header).Append(_newLine).Append(_newLine);
        foreach (var key in _keys)
        {
            text.Append('[').Append(key.Path).Append(']').Append(_newLine);
            foreach (var value in key.Values) text.Append(Write(value)).Append(_newLine);
            text.Append(_newLine);
        }
        var temp = _path + ".tmp";
        File.WriteAllText(temp, text.ToString(), _encoding);
        File.Move(temp, _path, overwrite: true);
    }

    private Key? Find(string path) =>
        _keys.FirstOrDefault(k => string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase));

    private static bool IsSameOrBelow(string path, string ancestor) =>
        path.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase)
        && (path.Length == ancestor.Length || path[ancestor.Length] == '\\');

    // ----------------------------------------------------------- reading

    private void Parse(byte[] bytes)
    {
        _encoding = bytes switch
        {
            [0xFF, 0xFE, ..] => new UnicodeEncoding(false, true),
            [0xFE, 0xFF, ..] => new UnicodeEncoding(true, true),
            [0xEF, 0xBB, 0xBF, ..] => new UTF8Encoding(true),
            _ => new UTF8Encoding(false),
        };
        var text = _encoding.GetString(bytes).TrimStart('\uFEFF');
        _newLine = text.Contains("\r\n") || !text.Contains('\n') ? "\r\n" : "\n";
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r', ' ', '\t')).ToList();

        var first = lines.FindIndex(l => l.Trim().Length > 0);
        if (first < 0) return;
        if (lines[first].Trim() != Header) throw new FormatException($"{_path} does not start with '{Header}'.");

        Key? current = null;
        for (var i = first + 1; i < lines.Count; i++)
        {
            var number = i + 1;
            var line = lines[i].TrimStart();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('['))
            {
                if (!line.EndsWith(']') || line.StartsWith("[-"))
                    throw new FormatException($"{_path} line {number}: a section is [KEY PATH].");
                var path = line[1..^1].Trim().TrimEnd('\\');
                current = Find(path);
                if (current is null) _keys.Add(current = new(path, []));
                continue;
            }
            if (current is null) throw new FormatException($"{_path} line {number}: a value before any [section].");
            try
            {
                var (name, rest) = ReadName(line);
                // Hex data may go on over following lines, each ending in a backslash but the last.
                while (rest.StartsWith("hex", StringComparison.OrdinalIgnoreCase) && rest.EndsWith('\\') && i + 1 < lines.Count)
                    rest = rest[..^1] + lines[++i].Trim();
                var value = ReadData(name, rest);
                current.Values.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                current.Values.Add(value);
            }
            catch (FormatException e)
            {
                throw new FormatException($"{_path} line {number}: {e.Message}");
            }
        }
    }

    private static (string Name, string Data) ReadName(string line)
    {
        string name;
        int end;
        if (line.StartsWith('@')) (name, end) = ("", 1);
        else if (line.StartsWith('"')) (name, end) = ReadQuoted(line, 0);
        else throw new FormatException("a value line starts with \"Name\" or @.");
        var rest = line[end..].TrimStart();
        if (!rest.StartsWith('=')) throw new FormatException("expected = after the value name.");
        return (name, rest[1..].Trim());
    }

    /// <summary>The string in quotes at <paramref name="start"/>, unescaped, and the index after its closing quote.</summary>
    private static (string Text, int End) ReadQuoted(string line, int start)
    {
        var sb = new StringBuilder();
        for (var i = start + 1; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"') return (sb.ToString(), i + 1);
            if (c == '\\' && i + 1 < line.Length && line[i + 1] is '\\' or '"') c = line[++i];
            sb.Append(c);
        }
        throw new FormatException("a quoted string is not closed.");
    }

    private static Value ReadData(string name, string data)
    {
        if (data.StartsWith('"'))
        {
            var (text, end) = ReadQuoted(data, 0);
            if (data[end..].Trim().Length > 0) throw new FormatException("text after the closing quote.");
            return new(name, RegistryValueKind.String, text);
        }
        var colon = data.IndexOf(':');
        if (colon < 0) throw new FormatException($"'{data}' is not a value (\"text\", dword:, qword:, hex:, hex(2):, hex(7):, hex(b):).");
        var type = data[..colon].Trim().ToLowerInvariant();
        var body = data[(colon + 1)..].Trim();
        return type switch
        {
            "dword" => new(name, RegistryValueKind.DWord, unchecked((int)HexNumber(body, 8))),
            "qword" => new(name, RegistryValueKind.QWord, unchecked((long)HexNumber(body, 16))),
            "hex(b)" => new(name, RegistryValueKind.QWord, BitConverter.ToInt64(Bytes(body, 8))),
            "hex(2)" => new(name, RegistryValueKind.ExpandString, Utf16(Bytes(body)).Split('\0')[0]),
            "hex(7)" => new(name, RegistryValueKind.MultiString, Utf16(Bytes(body)).Split('\0').TakeWhile(s => s.Length > 0).ToArray()),
            "hex" => new(name, RegistryValueKind.Binary, Bytes(body)),
            _ => throw new FormatException($"the value type '{type}:' is not one the stand-in reads."),
        };
    }

    private static ulong HexNumber(string digits, int most) =>
        digits.Length is > 0 && digits.Length <= most
        && ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n)
            ? n
            : throw new FormatException($"'{digits}' is not 1 to {most} hex digits.");

    private static byte[] Bytes(string list, int? exactly = null)
    {
        var parts = list.Split(',', StringSplitOptions.TrimEntries);
        var bytes = list.Trim().Length == 0 ? [] : parts.Select(p => (byte)HexNumber(p, 2)).ToArray();
        if (exactly is { } n && bytes.Length != n) throw new FormatException($"expected {n} bytes, found {bytes.Length}.");
        return bytes;
    }

    private static string Utf16(byte[] bytes) =>
        bytes.Length % 2 == 0 ? Encoding.Unicode.GetString(bytes) : throw new FormatException("UTF-16 text has an odd number of bytes.");

    // ----------------------------------------------------------- writing

    private string Write(Value value)
    {
        var name = value.Name.Length == 0 ? "@=" : Quote(value.Name) + "=";
        return value.Kind switch
        {
            RegistryValueKind.String => name + Quote((string)value.Data),
            RegistryValueKind.DWord => name + "dword:" + unchecked((uint)(int)value.Data).ToString("x8", CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => Hex(name + "hex(b):", BitConverter.GetBytes((long)value.Data)),
            RegistryValueKind.ExpandString => Hex(name + "hex(2):", Encoding.Unicode.GetBytes((string)value.Data + "\0")),
            RegistryValueKind.MultiString => Hex(name + "hex(7):", Encoding.Unicode.GetBytes(string.Concat(((string[])value.Data).Select(s => s + "\0")) + "\0")),
            _ => Hex(name + "hex:", (byte[])value.Data),
        };
    }

    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Bytes as regedit writes them: comma-separated, wrapped near 80 columns with a trailing backslash.</summary>
    private string Hex(string prefix, byte[] bytes)
    {
        var sb = new StringBuilder(prefix);
        var lineStart = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
                if (sb.Length - lineStart > 76)
                {
                    sb.Append('\\').Append(_newLine).Append("  ");
                    lineStart = sb.Length - 2;
                }
            }
            sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
