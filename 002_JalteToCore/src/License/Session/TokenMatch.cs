/*
 * Three match results; None is declared first, so the default is None.
 */
namespace JalteTo.Core.License.Session;

public enum TokenMatch
{
    None,
    Current,
    Previous,
}
