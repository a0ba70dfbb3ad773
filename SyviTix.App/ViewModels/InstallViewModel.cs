/*
 * Shows one card per package kind and loads every card's catalog at the same time. It also updates
 * each card's installed list whenever the store changes. CatalogLoaded fires after each load ends,
 * whether or not it succeeded.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SyviTix.Core;
using SyviTix.Core.Models;

namespace SyviTix.App.ViewModels;

/// <summary>
/// The Install window: one card per kind of package.
/// </summary>
public sealed class InstallViewModel : ObservableObject
{
    private readonly SynContext _ctx;
    private bool _loading;

    public InstallViewModel(SynContext ctx)
    {
        _ctx = ctx;
        foreach (var info in PackageKindInfo.All)
            Families.Add(new PackageFamilyViewModel(ctx, info));

        RefreshCommand = new AsyncCommand(() => LoadAsync(refresh: true));

        // Keep the "installed" lists in step with the store.
        _ctx.Store.Changed += (_, _) => Ui.OnUi(() =>
        {
            foreach (var f in Families)
                f.UpdateInstalled();
        });
    }

    public ObservableCollection<PackageFamilyViewModel> Families { get; } = new();

    public ICommand RefreshCommand { get; }
    public event Action? CatalogLoaded;

    public bool IsLoading
    {
        get => _loading;
        private set => Set(ref _loading, value);
    }

    public async Task LoadAsync(bool refresh)
    {
        IsLoading = true;
        try
        {
            // All families load at the same time; the first failure is passed to the caller once
            // all have finished.
            await Task.WhenAll(Families.Select(f => f.LoadAsync(refresh)));
        }
        finally
        {
            IsLoading = false;
            // This is raised even when a load fails, and always after IsLoading is cleared.
            CatalogLoaded?.Invoke();
        }
    }
}
