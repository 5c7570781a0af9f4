/*
 * Holds the region, bucket, credentials and key prefix that TencentCosClient reads to build its
 * SDK config and credential provider. It also offers a preset factory and a check that rejects
 * incomplete settings before a client is created.
 */
using System;

namespace AlbeDor.WebCore.TencentCloudCos;

public sealed class TencentCosOptions
{
    public string Region { get; set; } = string.Empty;

    public string Bucket { get; set; } = string.Empty;

    public string SecretId { get; set; } = string.Empty;

    public string SecretKey { get; set; } = string.Empty;

    /// <summary>
    /// The prefix added to every object key after normalization; an empty value means keys are used
    /// as given.
    /// </summary>
    public string RootPath { get; set; } = string.Empty;

    public bool UseHttps { get; set; } = true;

    public bool EnableDebugLog { get; set; }

    public string SessionToken { get; set; }

    /// <summary>
    /// Must be positive whenever SessionToken is set, and is passed to the session credential
    /// provider.
    /// </summary>
    public long SessionTokenExpireTime { get; set; }

    /// <summary>
    /// A value of zero or less is replaced by 600 seconds in the client.
    /// </summary>
    public long CredentialDurationSeconds { get; set; } = 600L;

    /// <summary>
    /// Preset with the bucket in bucketname-appid form and the key prefix "temps"; all other
    /// settings keep their defaults, so HTTPS is on and no session token is used.
    /// </summary>
    public static TencentCosOptions CreateRalveNoOptions()
    {
        TencentCosOptions options = new TencentCosOptions();
        options.Region = "ap-nanjing";
        options.Bucket = "<bucket-name>-<appid>";
        options.SecretId = "<your-secret-id>";
        options.SecretKey = "<your-secret-key>";
        options.RootPath = "temps";
        return options;
    }

    /// <summary>
    /// Throws InvalidOperationException on the first problem, checking in this order: region,
    /// bucket, id, key, then the token and expiry pair.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Region))
        {
            throw new InvalidOperationException("Tencent COS Region cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(Bucket))
        {
            throw new InvalidOperationException("Tencent COS Bucket cannot be empty. Use bucketname-appid format.");
        }

        if (string.IsNullOrWhiteSpace(SecretId))
        {
            throw new InvalidOperationException("Tencent COS SecretId cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(SecretKey))
        {
            throw new InvalidOperationException("Tencent COS SecretKey cannot be empty.");
        }

        if (!string.IsNullOrWhiteSpace(SessionToken) && SessionTokenExpireTime <= 0)
        {
            throw new InvalidOperationException("SessionTokenExpireTime is required when SessionToken is set.");
        }
    }
}
