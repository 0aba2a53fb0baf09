/*
 * Three preparation kinds; Daily, declared first, is the default value.
 */
namespace JalteTo.Core.Historical;

public enum PrepareKind
{
    Daily,
    Weekly,
    History,
}
