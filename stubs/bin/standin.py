# Stand-in for Windows: what the stand-in tools in this folder (pnputil.exe, schtasks.exe,
# netsh.exe, powershell.exe) share: the machine folder named by WINDOWS_STANDIN and its wmi.json.
import json, os, re, sys
from pathlib import Path

sys.stdout.reconfigure(encoding="utf-8")


def fail(message, code=1):
    """Prints message to stderr and exits with code."""
    print(message, file=sys.stderr)
    sys.exit(code)


def unsupported(tool, args):
    fail(f"{tool} {' '.join(args)}: not supported by the stand-in.")


def machine():
    """The machine folder, read from WINDOWS_STANDIN on every call."""
    root = os.environ.get("WINDOWS_STANDIN", "")
    if not root or not os.path.isdir(root):
        fail(f"The machine folder '{root}' named by WINDOWS_STANDIN does not exist.")
    return Path(root)


def windows():
    """%SystemRoot% of the machine: its Windows/ folder."""
    return machine() / "Windows"


def path(text):
    """A path as the code passes it, Windows-style or POSIX-style."""
    return Path(text.replace("\\", "/"))


def load_wmi():
    """wmi.json; comments and trailing commas are allowed, as in the C# stand-in."""
    file = machine() / "wmi.json"
    if not file.exists():
        fail(f"WMI is not available: there is no {file}.")
    text = re.sub(r'("(?:\\.|[^"\\])*")|//[^\n]*|/\*[\s\S]*?\*/', lambda m: m.group(1) or "", file.read_text("utf-8-sig"))
    return json.loads(re.sub(r'("(?:\\.|[^"\\])*")|,(?=\s*[}\]])', lambda m: m.group(1) or "", text))


def save_wmi(wmi):
    (machine() / "wmi.json").write_text(json.dumps(wmi, indent=2, ensure_ascii=False) + "\n", "utf-8")


def key(obj, name, create=None):
    """The key of obj that equals name in any case; with create, adds it when missing."""
    found = next((k for k in obj if k.lower() == name.lower()), None)
    if found is None and create is not None:
        obj[name] = create
        found = name
    return found


def rows(wmi, namespace, cls, create=False):
    """The instances of cls in namespace (names in any case); with create, adds empty ones."""
    ns = key(wmi, namespace, {} if create else None)
    c = ns is not None and key(wmi[ns], cls, [] if create else None)
    return wmi[ns][c] if c else []


def get(row, prop, default=None):
    k = key(row, prop)
    return default if k is None else row[k]


def put(row, prop, value):
    row[key(row, prop, value)] = value
