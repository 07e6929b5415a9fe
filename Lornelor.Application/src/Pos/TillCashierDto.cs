namespace Lornelor.Application.Features.Pos;
