/*
 * Declares one operation that maps a double input to a double result.
 */
namespace bravelia.ASAP2.Formulas
{
    public interface IEvaluator
    {
        double eval(double x);
    }
}
