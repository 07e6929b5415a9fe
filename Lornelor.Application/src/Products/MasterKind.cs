/*
 * Two master kinds, Item and Account, with Item as the default.
 */
namespace Lornelor.Application.Features.Products;

public enum MasterKind { Item, Account }
