/*
 * Declares the two-value Language enumeration in the config_tools namespace.
 */
namespace config_tools
{
    /// <summary>
    /// CH is 0 and EN is 1, so default(Language) is CH.
    /// </summary>
    public enum Language { CH, EN }
}
