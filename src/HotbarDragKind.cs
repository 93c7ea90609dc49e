/*
 * Lists the kinds of item a hotbar drag can carry, each with a fixed number.
 */
namespace IxdeVio
{
    public enum HotbarDragKind
    {
        Skill = 0,
        NormalAttack = 1,
        HpPotion = 2,
        SpPotion = 3,
        FairyFood = 4,
        FairyFruit = 5,
    }
}
