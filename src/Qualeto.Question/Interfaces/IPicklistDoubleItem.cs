/*
 * Picklist entry carrying a nullable double value besides the base display members.
 */
namespace Qualeto.Question.Interfaces
{
    public interface IPicklistDoubleItem : IPicklistItem
    {
        double? Value { get; set; }
    }
}
