/*
 * Picklist entry carrying a string value besides the base display members.
 */
namespace Qualeto.Question.Interfaces
{
    public interface IPicklistStringItem : IPicklistItem
    {
        string Value { get; set; }
    }
}
