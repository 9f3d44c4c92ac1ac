namespace Nortalix.Pricing;

/// <summary>
/// What the editor evaluates to write a Digital column: paper cost and year in,
/// the copy program's finished figures out. A figure that depends on the level is
/// one program that chooses between that level's own inputs.
/// </summary>
public sealed class DigitalProgram
{
    public const int Const = 0, Level = 1, Cost = 2, Year = 3,
        Add = 4, Sub = 5, Mul = 6, Div = 7, Neg = 8, Pow = 9,
        Lt = 10, Gt = 11, Le = 12, Ge = 13, Eq = 14, Ne = 15, If = 16,
        RoundUp = 17, Growth = 18;

    public int[] Code = Array.Empty<int>();
    public double[] Consts = Array.Empty<double>();
    public int Steps => Code.Length / 4;
}

public static class DigitalEngine
{
    /// <summary>
    /// Runs one program for one level: a level step reads its first input number
    /// for X, its second for Y and its third for Z. A logical step is 1 or 0; IF
    /// takes its second input when the first is not zero, else its third.
    /// </summary>
    public static double[] Run(DigitalProgram p, int level, double cost, int year, double growth = 1.0)
    {
        if (level < 0 || level > 2) throw new ArgumentException("Unknown price level.");
        var code = p.Code;
        var consts = p.Consts;
        // Each step is four ints: the opcode, then three operands. Any ints left over after the
        // last full group of four are ignored.
        var steps = new double[code.Length / 4];
        for (int i = 0, step = 0; i < steps.Length; i++, step += 4)
        {
            int a = code[step + 1], b = code[step + 2], c = code[step + 3];
            switch (code[step])
            {
                case DigitalProgram.Const: steps[i] = consts[a]; break;
                // Level operands index Consts, not step results, and only the one for the current
                // level is read.
                case DigitalProgram.Level: steps[i] = consts[level == 0 ? a : level == 1 ? b : c]; break;
                case DigitalProgram.Cost: steps[i] = cost; break;
                case DigitalProgram.Year: steps[i] = year; break;
                // Operands name earlier step results by index. A step not yet computed reads as 0,
                // and an index past the end throws.
                case DigitalProgram.Add: steps[i] = steps[a] + steps[b]; break;
                case DigitalProgram.Sub: steps[i] = steps[a] - steps[b]; break;
                case DigitalProgram.Mul: steps[i] = steps[a] * steps[b]; break;
                // Dividing by zero gives infinity or NaN here rather than throwing. Show's
                // rounding throws on those values later.
                case DigitalProgram.Div: steps[i] = steps[a] / steps[b]; break;
                case DigitalProgram.Neg: steps[i] = -steps[a]; break;
                case DigitalProgram.Pow: steps[i] = Math.Pow(steps[a], steps[b]); break;
                case DigitalProgram.Lt: steps[i] = steps[a] < steps[b] ? 1 : 0; break;
                case DigitalProgram.Gt: steps[i] = steps[a] > steps[b] ? 1 : 0; break;
                case DigitalProgram.Le: steps[i] = steps[a] <= steps[b] ? 1 : 0; break;
                case DigitalProgram.Ge: steps[i] = steps[a] >= steps[b] ? 1 : 0; break;
                case DigitalProgram.Eq: steps[i] = steps[a] == steps[b] ? 1 : 0; break;
                case DigitalProgram.Ne: steps[i] = steps[a] != steps[b] ? 1 : 0; break;
                case DigitalProgram.If: steps[i] = steps[a] != 0 ? steps[b] : steps[c]; break;
                // The digit count is cut toward zero by the cast, so 2.9 digits means 2.
                case DigitalProgram.RoundUp: steps[i] = RoundUp(steps[a], (int)steps[b]); break;
                case DigitalProgram.Growth: steps[i] = growth; break;
                default: throw new InvalidOperationException("Unknown step in a Digital program.");
            }
        }
        return steps;
    }

    /// <summary>
    /// Takes a value up, away from zero, to the given number of decimals; a value
    /// already within rounding dust of a step keeps that step.
    /// </summary>
    public static double RoundUp(double x, int digits)
    {
        var scale = Math.Pow(10, digits);
        var scaled = Math.Abs(x) * scale;
        var nearest = Math.Round(scaled);
        // Example with 2 digits: 2.301 scales to 230.1 and becomes 2.31. 2.3 scales to
        // 229.99999999999997, which is within 1e-9 of 230, so it stays 2.30. -2.301 gives -2.31.
        var stepped = Math.Abs(scaled - nearest) < 1e-9 ? nearest : Math.Ceiling(scaled);
        return (x < 0 ? -stepped : stepped) / scale;
    }
}
