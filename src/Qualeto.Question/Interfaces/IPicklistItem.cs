/*
 * Base members shared by each typed picklist entry: a display name and children flag.
 */
namespace Qualeto.Question.Interfaces
{
    public interface IPicklistItem
    {
        string DisplayName { get; set; }
        bool HasChildren { get; set; }
    }
}
