/*
 * Callback types for when CSV validation or a CSV import finishes.
 */
namespace Raldator.LibUtils

{
    public delegate void ValidateFinished(FenveviaCsvFileValidator _CSVV);
    public delegate void ImportFinished(FenveviaCsvFileProcessor _CSVP);
}
