/*
 * Decides whether a pet counts as done from its soul count.
 */
using System.Windows;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class MainWindow
{
    /// <summary>
    /// Done once souls reach the catalog's Obtain value; equal counts.
    /// </summary>
    private bool PetIsDone(PetDefinition p)
        => _pets.Get(p.Id).Souls >= _pets.Catalog.Obtain;
}
