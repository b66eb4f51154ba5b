/*
 * Declares eesztEelog, an empty class with no members.
 */
namespace eeszt
{
    class eesztEelog
    {
        
    }
}
