namespace Raldator.LibUtils
{
	// The object handed to a ValidateFinished delegate (FenveviaCsvFileDelegates.cs) when a
	// CSV file has been validated. Nothing in the library validates asynchronously any more,
	// so it carries nothing.
	public class FenveviaCsvFileValidator
	{
	} // FenveviaCsvFileValidator
} // Raldator.LibUtils
