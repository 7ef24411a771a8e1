/*
 * Decides whether the device may be enabled by checking a trial period of 180 days, counted from a
 * date stored in a file. A call that finds no readable date records the current time and allows
 * enabling. Later calls compare the stored date to now.
 */
using System;
using System.Globalization;
using System.IO;
using JS.Common.IO;

namespace ELBELIA.Cone
{
  public class TrialHandler
  {
    private const int NumberOfValidDays = 180;
    private const string TrialFilePath = @"C:\AllaLix\Mirus\plugins\.plugins\ConeLicence";
    private readonly IFile _file;

    public TrialHandler(IFile file)
    {
      _file = file;
    }

    public bool CanEnableDevice()
    {
      var initialDate = GetInitialDate();
      if (!initialDate.HasValue)
      {
        WriteInitialDateFile();
        return true;
      }

      return TrialIsValid(initialDate.Value);
    }

    private DateTime? GetInitialDate()
    {
      if (File.Exists(TrialFilePath))
      {
        var input = File.ReadAllText(TrialFilePath);
        // Unparsable content counts as no date, so CanEnableDevice appends a new timestamp and
        // returns true.
        if (!DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
          return null;
        }

        return parsed;
      }

      return null;
    }

    private bool TrialIsValid(DateTime initialDate)
    {
      // Elapsed days include fractions; for example, 180.5 days after the stored time the trial
      // has ended.
      return (DateTime.Now - initialDate).TotalDays <= NumberOfValidDays;
    }

    private void WriteInitialDateFile()
    {
      // The invariant culture here matches the culture GetInitialDate uses to parse the date back.
      _file.AppendAllText(TrialFilePath, DateTime.Now.ToString(CultureInfo.InvariantCulture));
    }
  }
}
