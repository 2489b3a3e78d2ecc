/*
 * Checks hand placement on equipping: a vanilla crossbow takes the left hand, the pistol takes the
 * right and leaves the crossbow in place, and each long gun takes the right hand and clears the
 * left. A firearm's item type reads as Bow before an equip and after one that throws.
 */
namespace EpicGuns.Tests;

public class EquipTests
{
    [Fact]
    public void FirearmsGoToTheRightHandAndStayBowsAlsoWhenEquippingThrows()
    {
        var player = TestGame.NewPlayer();
        var crossbow = TestGame.Give(player, "CrossbowArbalest");
        Assert.Same(crossbow, player.m_leftItem);
        var pistol = TestGame.Give(player, "EpicGuns_1911");
        Assert.Equal((pistol, crossbow), (player.m_rightItem, player.m_leftItem));
        foreach (var name in new[] { "EpicGuns_AssaultRifle", "EpicGuns_Shotgun" })
        {
            var longGun = TestGame.Give(player, name);
            Assert.Equal((longGun, null), (player.m_rightItem, player.m_leftItem));
        }
        Assert.Equal(ItemDrop.ItemData.ItemType.Bow, pistol.m_shared.m_itemType);

        // A clone without a drop prefab makes EquipItem throw. The test then checks that the
        // shared item type is still Bow after the exception.
        var broken = pistol.Clone();
        broken.m_dropPrefab = null;
        Assert.Throws<NullReferenceException>(() => player.EquipItem(broken));
        Assert.Equal(ItemDrop.ItemData.ItemType.Bow, broken.m_shared.m_itemType);
    }
}
