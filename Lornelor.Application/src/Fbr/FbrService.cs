/*
 * Constants shared by FBR features: the expense account name for FED on own goods, plus the
 * setting category and keys for the posting endpoint, its tokens and the petroleum levy switch.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lornelor.Application.Common;
using Lornelor.Application.Features.Company.Commands;
using Lornelor.Application.Features.Sales;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Lornelor.Application.Features.Fbr;

public static class FedAnnexAccounts
{
   public const string Expense = "FED on Own Goods";
}

public static class FbrSettingKeys
{
   public const string ApiUrl = "Fbr.ApiUrl";
   public const string ApiToken = "Fbr.ApiToken";
   public const string Category = "FBR";
   /// <summary>
   /// Unlike the Fbr.-prefixed keys, these two hold endpoint addresses themselves rather than
   /// setting names.
   /// </summary>
   public const string SandboxUrlSuggestion = "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata_sb";
   public const string ProductionUrlSuggestion = "https://gw.fbr.gov.pk/di_data/v1/di/postinvoicedata";
   public const string SandboxToken = "Fbr.SandboxToken";
   public const string PetroleumLevyOn = "Fbr.PetroleumLevyOn";
}
