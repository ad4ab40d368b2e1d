/*
 * Enumerates page kinds Read, Create and Update, with Read the default.
 */
namespace Radzen.Design;

public enum PageType
{
    Read,
    Create,
    Update
}
