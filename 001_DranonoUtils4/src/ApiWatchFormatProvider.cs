/*
 * Contract for turning a variable list of arguments into one string.
 */
namespace Dranono.Utils4
{
	public interface ApiWatchFormatProvider
    {
        string Format(params object[] p);
    }
}
