using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>一个资源在某个宿主下是否具备可用资产：已登记该宿主，且资产文件存在并与登记摘要一致。</summary>
    public sealed class ResourceHostAvailability
    {
        private ResourceHostAvailability(bool hasRequiredAssets) => HasRequiredAssets = hasRequiredAssets;

        public bool HasRequiredAssets { get; }

        public static ResourceHostAvailability Evaluate(ResourceRecord record, string host) =>
            new ResourceHostAvailability(record.Assets.TryGetValue(host, out var asset) && asset.IsIntact);
    }
}
