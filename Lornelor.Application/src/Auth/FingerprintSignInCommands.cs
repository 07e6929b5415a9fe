using System.Security.Cryptography;
using System.Security.Principal;
using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Common.Interfaces;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Auth;

/// <summary>One fingerprint-enabled laptop.</summary>
public sealed record FingerprintLaptopDto(string KeyId, string ComputerName, DateTime AddedUtc);

/// <summary>
/// Each KeyId listed here is the value DisableFingerprintSignInCommand takes.
/// </summary>
public record GetFingerprintLaptopsQuery(Guid? UserId = null)
    : IRequest<Result<IReadOnlyList<FingerprintLaptopDto>>>;

/// <summary>
/// Records one administrator's or manager's laptop against its public key,
/// together with the account's password.
/// </summary>
public record EnableFingerprintSignInCommand(
    string KeyId,
    string PublicKey,
    string Challenge,
    string Signature,
    string ComputerName,
    string Password,
    Guid? UserId = null)
    : IRequest<Result>;

/// <summary>
/// KeyId names one laptop, as listed by GetFingerprintLaptopsQuery.
/// </summary>
public record DisableFingerprintSignInCommand(string KeyId, Guid? UserId = null)
    : IRequest<Result>;
