namespace Common.Dto.ControPanel.UserItemManagement;

/// <summary>
/// What the item-management pickers offer: the item categories, the items and the nicknames.
/// </summary>
public class GetCategoriesItemsNicksDto
{
    public List<string> Categories { get; set; }
    public List<string> Items { get; set; }
    public List<string> Nicknames { get; set; }
}
