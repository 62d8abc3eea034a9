/*
 * Quality levels, ordered from lowest to highest, under the LibNoise Unity namespace.
 */
namespace LibNoise.Unity
{
    public enum QualityMode
    {
        Low,
        Medium,
        High
    }
}
