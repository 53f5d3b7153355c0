/*
 * Declares folders_tree, an internal class with no members.
 */
using log4net;

namespace brinorix.folders
{
    internal class folders_tree
    {
    }
}
