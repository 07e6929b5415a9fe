/*
 * Carries one bank or cash account's identity and balance; IsCash defaults to false.
 */
namespace Lornelor.Application.Features.Banking;

public record BankAccountDto(Guid Id, string Code, string Name, decimal CurrentBalance, bool IsCash = false);
