using FluentValidation;
using MediatR;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Purchases;
using Lornelor.Domain.Enums;

namespace Lornelor.Application.Features.Pos;

public record ProcessPosSaleCommand(
    Guid WarehouseId,
    IReadOnlyList<DocumentLineInput> Lines,
    decimal AmountPaid,            // 0 for EFT; full total for cash
    PosPaymentMethod PaymentMethod,
    decimal DiscountAmount = 0,
    Guid? CustomerId = null,
    string? CustomerName = null,   // for a named walk-in customer (tab/phone orders)
    bool IssueToken = true,        // false for a waiter's phone order
    bool SaveAsDraft = false,      // open tab — save unposted, no stock/revenue
    decimal CardPaid = 0,          // split tender — part card, part cash
    decimal WalletPaid = 0,        // split tender — part online-wallet, part cash
    bool OnAccount = false         // unpaid home delivery — partial being paid at the door
) : IRequest<Result<PosSaleResult>>, IAffectsDashboardStats, IPostsToBooks
{
    /// <summary>
    /// Always null, so this sale never supplies its own posting date for the books.
    /// </summary>
    public DateTime? PostingDate => null;
}

public sealed class ProcessPosSaleCommandValidator : AbstractValidator<ProcessPosSaleCommand>
{
    public ProcessPosSaleCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default location id fails.
        RuleFor(x => x.WarehouseId).NotEmpty();
        // Fails on a null list as well as an empty one.
        RuleFor(x => x.Lines).NotEmpty().WithMessage("Cart is empty.");
        // Zero must stay valid because EFT sales send 0 here, and a split tender can leave any one
        // part at 0.
        RuleFor(x => x.AmountPaid).GreaterThanOrEqualTo(0);
        RuleFor(x => x.CardPaid).GreaterThanOrEqualTo(0);
        RuleFor(x => x.WalletPaid).GreaterThanOrEqualTo(0);
        RuleFor(x => x.DiscountAmount).GreaterThanOrEqualTo(0);
    }
}
