/*
 * Readonly value pair of a row and column, compared by value.
 */
namespace Dravonor.Core;

public readonly record struct TerminalCellPosition(int Row, int Column);
