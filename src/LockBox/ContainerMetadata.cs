namespace LockBox;

/// <summary>
/// The container's description that the master password protects: how the payload was built and
/// each layer's parameters, innermost (Index 1) first.
/// </summary>
public sealed class ContainerMetadata
{
    public long ArchiveLength { get; set; }
    public long PaddingBytes { get; set; }
    public List<ContainerLayerMetadata> Layers { get; set; } = [];
}

public sealed class ContainerLayerMetadata
{
    public int Index { get; set; }
    public string AlgorithmId { get; set; } = "";
    public byte[] Salt { get; set; } = [];
    public byte[] Nonce { get; set; } = [];
}

/// <summary>One entry of a container's archive; Path uses '/' and folders have no trailing '/'.</summary>
public sealed class ContainerBrowserItem
{
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
}
