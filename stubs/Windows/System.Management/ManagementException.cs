// Stand-in for Windows: how WMI failing shows, for example when the machine folder or its
// wmi.json is missing.
using System.Runtime.InteropServices;

namespace System.Management;

/// <summary>WMI could not answer: a bad query, or no readable wmi.json in the machine folder.</summary>
public class ManagementException : ExternalException
{
    internal ManagementException(string message) : base(message)
    {
    }
}
