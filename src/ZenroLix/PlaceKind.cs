/*
 * Lists the two surfaces a placement can sit on: ground or wall.
 */
namespace ZenroLix
{
    public enum PlaceKind
    {
        Ground = 0,
        Wall = 1,
    }
}
