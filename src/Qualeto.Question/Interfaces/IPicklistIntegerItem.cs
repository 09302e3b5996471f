/*
 * Picklist entry carrying a nullable integer value besides the base display members.
 */
namespace Qualeto.Question.Interfaces
{
    public interface IPicklistIntegerItem : IPicklistItem
    {
        int? Value { get; set; }
    }
}
