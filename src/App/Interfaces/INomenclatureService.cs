/*
 * Contract with two parameterless attempts, one sending categories and one sending items.
 */
namespace Plugin.App.Interfaces
{
    public interface INomenclatureService
    {
        void TrySendCategories();
        void TrySendItems();
    }
}
