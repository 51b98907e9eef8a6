using System;
using System.IO;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What a reference pick asks of the files it was handed: whether each is there, and whether it holds anything.</summary>
internal sealed class PickedFiles
{
    private readonly Func<string, bool> _exists;
    private readonly Func<string, long> _length;

    public PickedFiles(Func<string, bool> exists, Func<string, long> length)
    {
        _exists = exists ?? throw new ArgumentNullException(nameof(exists));
        _length = length ?? throw new ArgumentNullException(nameof(length));
    }

    /// <summary>The files as the disk has them.</summary>
    public static PickedFiles OnDisk { get; } = new(File.Exists, path => new FileInfo(path).Length);

    public bool Exists(string path) => !string.IsNullOrWhiteSpace(path) && _exists(path);

    public bool IsEmpty(string path) => _length(path) == 0;
}
