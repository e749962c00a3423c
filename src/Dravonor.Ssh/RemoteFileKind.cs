/*
 * Two enumerations: a remote entry's file type, with Unknown as the zero default, and six sort
 * orders by name, size or modification time.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Dravonor.Core;
using Renci.SshNet;

namespace Dravonor.Ssh;

public enum RemoteFileKind
{
    Unknown,
    RegularFile,
    Directory,
    SymbolicLink,
    Socket,
    NamedPipe,
    BlockDevice,
    CharacterDevice
}

public enum RemoteFileSort
{
    NameAscending,
    NameDescending,
    SizeAscending,
    SizeDescending,
    ModifiedNewest,
    ModifiedOldest
}
