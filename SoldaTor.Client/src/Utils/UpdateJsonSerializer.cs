using System.IO;
using System.Runtime.Serialization.Json;

namespace SoldaTor.Client.Utils;

/// <summary>
/// The update files' JSON (release descriptor, hand-off request and result, local update state),
/// written and read with the data-contract serializer the update host uses.
/// </summary>
public static class UpdateJsonSerializer
{
    public static byte[] Serialize<T>(T value)
    {
        using var stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        return stream.ToArray();
    }

    /// <exception cref="InvalidDataException">The JSON does not hold a <typeparamref name="T"/>.</exception>
    public static T Deserialize<T>(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        var value = new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        return value is T typed
            ? typed
            : throw new InvalidDataException("JSON 内容不是 " + typeof(T).Name + "。");
    }
}
