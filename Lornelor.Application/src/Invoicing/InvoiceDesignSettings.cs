/*
 * Defines the invoice layout choices and the setting keys under which invoice design options are
 * kept, all filed under the Invoice category.
 */
using Lornelor.Application.Common;
using MediatR;
using FluentValidation;
using Lornelor.Domain.Entities;

namespace Lornelor.Application.Features.Invoicing;

/// <summary>
/// Six templates numbered 0 to 5 in order, with Classic as the default; if the number is ever
/// stored, reordering members changes what saved values mean.
/// </summary>
public enum InvoiceTemplate
{
  Classic,
  Minimal,
  Compact,
  Simple,

Modern,

HalfPage
}

/// <summary>
/// Internal, so only this assembly sees these keys; every key except Category starts with the
/// Invoice. prefix.
/// </summary>
internal static class InvoiceDesignKeys
{
  public const string Category = "Invoice";
  public const string Template = "Invoice.Template";
  public const string AccentColor = "Invoice.AccentColor";
  public const string BankName = "Invoice.BankName";
  public const string AccountTitle = "Invoice.AccountTitle";
  public const string Iban = "Invoice.Iban";
  public const string Terms = "Invoice.Terms";
  public const string Hidden = "Invoice.Hidden";
  public const string AccountNumber = "Invoice.AccountNumber";
  public const string OtherPayment = "Invoice.OtherPayment";
  public const string DefaultNote = "Invoice.DefaultNote";
  public const string Signature = "Invoice.Signature";
  public const string CompanyAddress = "Invoice.CompanyAddress";
  public const string CompanyPhone = "Invoice.CompanyPhone";
  public const string CompanyEmail = "Invoice.CompanyEmail";
  public const string CompanyWebsite = "Invoice.CompanyWebsite";
}
