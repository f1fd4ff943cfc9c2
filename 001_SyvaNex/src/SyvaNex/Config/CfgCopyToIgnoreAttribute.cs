/*
 * Declares an empty public class with no members in the config namespace.
 */
namespace SyvaNex.Config
{
    public class CfgCopyToIgnoreAttribute { }
}
