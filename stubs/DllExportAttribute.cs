// Stand-in for the export tool's attribute: it marks the CARTE_* methods that the native host
// program calls. The tool that turns them into native exports cannot be had here, so this
// attribute exports nothing.
using System;

[AttributeUsage(AttributeTargets.Method)]
public class DllExportAttribute : Attribute {
}
