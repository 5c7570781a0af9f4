/*
 * Solves one AxisGroup's linear system A·x = B by Gauss-Jordan elimination on a copied augmented
 * matrix. It then checks the rows left without a pivot for contradictions and computes pivot
 * variables after the free ones have taken their current positions. SolveAll runs Solve on each
 * group with the same position map and merges the values, lists and diagnostics into one result.
 * In that merge, Overconstrained outranks Underconstrained, which outranks Solved.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// Solves AxisGroup by Gaussian elimination with partial pivoting.
    /// Free variables (columns with no pivot) retain their current positions.
    /// Inconsistent rows (rank(A) != rank([A|B])) mark the group as Overconstrained
    /// and no values are returned for it.
    /// </summary>
    public class GaussianEliminationSolver
    {
        /// <summary>Pivot magnitude threshold below which a row is treated as having no pivot.</summary>
        private const double PivotTolerance = 1e-12;

        /// <summary>Residual magnitude threshold for the rank(A) == rank([A|B]) consistency check.</summary>
        private const double ConsistencyTolerance = 1e-6;

        public LinearSolveResult Solve(AxisGroup group, Dictionary<string, double> currentPositions = null)
        {
            var result = new LinearSolveResult();

            if (currentPositions == null)
            {
                // This case-insensitive map is built only when the caller passes null. A caller's
                // map keeps its own key comparer.
                currentPositions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            // A missing group, or one with no equations or no variables, returns Empty with no
            // values.
            if (group == null || group.EquationCount == 0 || group.VariableCount == 0)
            {
                result.Status = LinearSolveStatus.Empty;
                return result;
            }

            int R = group.EquationCount;
            int C = group.VariableCount;

            // The copy keeps group.A and group.B unchanged. Column C holds B, so for R=2 and C=3
            // the matrix is 2×4.
            var matrix = new double[R, C + 1];
            for (int i = 0; i < R; i++)
            {
                for (int j = 0; j < C; j++)
                {
                    matrix[i, j] = group.A[i, j];
                }
                matrix[i, C] = group.B[i];
            }

            // Maps each column to the row holding its pivot. A value of -1 marks the column as a
            // free variable.
            var pivotRow = new int[C];
            for (int c = 0; c < C; c++) pivotRow[c] = -1;

            int pivotRowIdx = 0;
            // The loop stops when columns or rows run out. Any column not reached keeps -1 and
            // becomes free.
            for (int col = 0; col < C && pivotRowIdx < R; col++)
            {
                // Partial pivoting picks the largest magnitude at or below pivotRowIdx. For
                // entries 0.001 and 4 in this column, the row with 4 is swapped up.
                int maxRow = pivotRowIdx;
                double maxAbs = Math.Abs(matrix[pivotRowIdx, col]);
                for (int r = pivotRowIdx + 1; r < R; r++)
                {
                    double a = Math.Abs(matrix[r, col]);
                    if (a > maxAbs)
                    {
                        maxAbs = a;
                        maxRow = r;
                    }
                }

                // The column is skipped without using up a row, so it stays free and the next
                // column tries the same pivot row.
                if (maxAbs < PivotTolerance)
                {
                    continue;
                }

                if (maxRow != pivotRowIdx)
                {
                    SwapRows(matrix, pivotRowIdx, maxRow, C + 1);
                }

                pivotRow[col] = pivotRowIdx;
                double pivotVal = matrix[pivotRowIdx, col];

                // Elimination runs on rows above and below the pivot. Afterwards each pivot row
                // has zeros in every other pivot column, which the back-substitution below relies
                // on.
                for (int r = 0; r < R; r++)
                {
                    if (r == pivotRowIdx) continue;
                    double factor = matrix[r, col] / pivotVal;
                    if (Math.Abs(factor) < PivotTolerance) continue;
                    // The loop starts at col because earlier entries of the pivot row are already
                    // zero or below tolerance. It runs through k == C so that the right-hand side
                    // is updated too.
                    for (int k = col; k <= C; k++)
                    {
                        matrix[r, k] -= factor * matrix[pivotRowIdx, k];
                    }
                    // The eliminated entry is set to exactly zero to drop rounding residue.
                    matrix[r, col] = 0.0;
                }

                pivotRowIdx++;
            }

            // Rows from pivotRowIdx onward have no pivot. If all their coefficients are near zero
            // but the right-hand side is not, the row reads 0 = b. For example, x = 1 and x = 2
            // reduce to the row 0 = 1.
            for (int row = pivotRowIdx; row < R; row++)
            {
                bool allZeroCoef = true;
                for (int c = 0; c < C; c++)
                {
                    if (Math.Abs(matrix[row, c]) > PivotTolerance)
                    {
                        allZeroCoef = false;
                        break;
                    }
                }
                if (allZeroCoef && Math.Abs(matrix[row, C]) > ConsistencyTolerance)
                {
                    // The recorded index refers to the reduced matrix after row swaps, which need
                    // not be the equation's original position.
                    result.ConflictingEquations.Add(row);
                }
            }

            // A contradiction ends the solve with no values for this group.
            if (result.ConflictingEquations.Count > 0)
            {
                result.Status = LinearSolveStatus.Overconstrained;
                result.Diagnostics.Add(
                    $"[Error] Overconstrained: {result.ConflictingEquations.Count} conflicting equation(s) detected.");
                return result;
            }

            var solution = new double[C];
            bool hasFree = false;
            // Free variables are filled first because every pivot variable is computed from them.
            // A node with no current position gets 0.
            for (int col = 0; col < C; col++)
            {
                if (pivotRow[col] < 0)
                {
                    var nodeId = group.VariableNodeIds[col];
                    solution[col] = currentPositions.TryGetValue(nodeId, out var cur) ? cur : 0.0;
                    result.FreeVariables.Add(nodeId);
                    hasFree = true;
                }
            }

            for (int col = 0; col < C; col++)
            {
                if (pivotRow[col] >= 0)
                {
                    int row = pivotRow[col];
                    double rhs = matrix[row, C];
                    double pivot = matrix[row, col];
                    // Only free columns are subtracted, since elimination already removed the
                    // other pivot columns from this row. For the row 2x + 2y = 10 with y free at
                    // 1, rhs becomes 8.
                    for (int k = 0; k < C; k++)
                    {
                        if (k != col && pivotRow[k] < 0)
                        {
                            rhs -= matrix[row, k] * solution[k];
                        }
                    }
                    // The pivot rows are not normalized, so the pivot is divided out here.
                    // Continuing the example, x = 8 / 2 = 4.
                    solution[col] = rhs / pivot;
                }
            }

            // Values holds every variable of the group, free ones included.
            for (int c = 0; c < C; c++)
            {
                result.Values[group.VariableNodeIds[c]] = solution[c];
            }

            result.Status = hasFree ? LinearSolveStatus.Underconstrained : LinearSolveStatus.Solved;

            if (hasFree)
            {
                result.Diagnostics.Add(
                    $"[Info] Underconstrained: {result.FreeVariables.Count} free variable(s) retained current values.");
            }

            return result;
        }

        public LinearSolveResult SolveAll(LinearConstraintSystem system, Dictionary<string, double> currentPositions = null)
        {
            var overall = new LinearSolveResult();
            if (currentPositions == null)
            {
                currentPositions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            if (system == null || system.Groups.Count == 0)
            {
                overall.Status = LinearSolveStatus.Empty;
                return overall;
            }

            // Starts as Solved and only gets worse. A group that returns Empty leaves the status
            // unchanged.
            overall.Status = LinearSolveStatus.Solved;

            foreach (var group in system.Groups)
            {
                var gr = Solve(group, currentPositions);
                foreach (var kv in gr.Values)
                {
                    // A node id appearing in several groups keeps the value from the last group.
                    // Overconstrained groups add no values, yet the other groups' values are still
                    // merged.
                    overall.Values[kv.Key] = kv.Value;
                }
                overall.FreeVariables.AddRange(gr.FreeVariables);
                // These indices stay local to each group's reduced matrix, so equal numbers from
                // different groups cannot be told apart after the merge.
                overall.ConflictingEquations.AddRange(gr.ConflictingEquations);
                overall.Diagnostics.AddRange(gr.Diagnostics);

                if (gr.Status == LinearSolveStatus.Overconstrained)
                {
                    overall.Status = LinearSolveStatus.Overconstrained;
                }
                else if (gr.Status == LinearSolveStatus.Underconstrained &&
                         overall.Status == LinearSolveStatus.Solved)
                {
                    overall.Status = LinearSolveStatus.Underconstrained;
                }
            }

            return overall;
        }

        /// <summary>
        /// colCount includes the right-hand-side column, so each equation moves together with its B
        /// value.
        /// </summary>
        private static void SwapRows(double[,] matrix, int r1, int r2, int colCount)
        {
            for (int c = 0; c < colCount; c++)
            {
                double tmp = matrix[r1, c];
                matrix[r1, c] = matrix[r2, c];
                matrix[r2, c] = tmp;
            }
        }
    }
}
