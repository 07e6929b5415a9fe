/*
 * Defines a MediatR request whose handler answers with a Result holding a read-only NoteSourceDto
 * list.
 */
using MediatR;
using Lornelor.Application.Common;
using System;
using System.Collections.Generic;

namespace Lornelor.Application.Features.Sales
{
	/// <summary>
	/// Callers may omit Take and ExceptNoteId, which then default to 200 and null.
	/// </summary>
	public sealed record GetDebitNoteSourcesQuery(Guid SupplierId, int Take = 200, Guid? ExceptNoteId = null)
	: IRequest<Result<IReadOnlyList<NoteSourceDto>>>;
}
