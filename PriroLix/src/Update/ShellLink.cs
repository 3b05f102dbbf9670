using System.Runtime.InteropServices;

namespace PriroLix.Update;

/// <summary>The shell's own shortcut object; Replacement reads and writes .lnk files through it.</summary>
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink
{
}
