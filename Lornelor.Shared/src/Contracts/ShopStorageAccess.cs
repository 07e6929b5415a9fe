/*
 * Records grouping a storage service URL, a bucket, shop and upload prefixes, and separate read
 * and upload keys that share one UTC expiry time.
 */
using System;

namespace Lornelor.Shared.Contracts;

public sealed record ShopStorageAccess(
    string ServiceUrl,
    string Bucket,
    string ShopPrefix,
    string UploadPrefix,
    StorageKey Read,
    StorageKey Upload,
    DateTime ExpiresAtUtc);

public sealed record StorageKey(string AccessKeyId, string SecretAccessKey, string SessionToken);
