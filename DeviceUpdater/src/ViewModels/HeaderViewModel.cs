/*
 * Collects the PNG files in the application's base directory whose names begin with "_logo", sorts
 * them by name and exposes their absolute file URIs as a bindable collection, filled once during
 * construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using CoreResources.MVVM;

namespace DeviceUpdater.ViewModels
{
  public class HeaderViewModel : BindableBase
  {
    private readonly ObservableCollection<Uri> logos =
      new ObservableCollection<Uri>();

    public HeaderViewModel()
    {
      FillCollection();
    }

    public ObservableCollection<Uri> Logos
    {
      get { return logos; }
    }

    private void FillCollection()
    {
      try
      {
        var directoryInfo =
          new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        // Prefix and suffix match ignoring case, so "_Logo2.PNG" qualifies.
        var fileCandidates = directoryInfo.GetFiles()
          .Where(o => !string.IsNullOrEmpty(o.Name) &&
                       o.Name
                        .StartsWith("_logo", StringComparison.InvariantCultureIgnoreCase) &&
                       o.Name.EndsWith(".png", StringComparison.InvariantCultureIgnoreCase)).ToList();

        // A text comparison, not a numeric one, so "_logo10.png" sorts before "_logo2.png".
        fileCandidates.Sort((x, y) =>
          string.Compare(x.Name, y.Name, CultureInfo.InvariantCulture,
            CompareOptions.None));

        foreach (var fileCandidate in fileCandidates)
        {
          // A file whose path cannot form a Uri is skipped and the rest are still added.
          try
          {
             Logos.Add(new Uri(fileCandidate.FullName));
          }
          catch
          {
          }
        }
      }
      catch
      {
      }
    }
    
  }
}
