// Stand-in for LORNELOR's licence server. It has issued no keys: every key check is refused
// (LicenseAccount.NotIssued) and its allowlist of issued keys is empty. Nothing here or in any
// setting makes a key, and nothing lets a licence, trial or allowlist check pass.
using Lornelor.Application.Common;
using Lornelor.Application.Common.Licensing;
using Lornelor.Infrastructure.Services;

namespace Lornelor.Stubs;

public sealed class LicenseServerStandIn : ILicenseAccounts, ILicenseAllowlistSource
{
    public Task<Result<LicenseAccount>> CheckAsync(string licenseKey, CancellationToken cancellationToken) =>
        Task.FromResult(Result.Failure<LicenseAccount>(LicenseAccount.NotIssued));

    public Task<string?> DownloadAsync(CancellationToken cancellationToken) => Task.FromResult<string?>("[]");
}
