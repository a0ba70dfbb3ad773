using System.Collections.ObjectModel;
using SyviTix.Core;

namespace SyviTix.App.ViewModels;

/// <summary>The Services page: one row per installed package, and start/stop for all of them.</summary>
public sealed class ServicesViewModel : ObservableObject
{
    private readonly SynContext _ctx;

    public ServicesViewModel(SynContext ctx, MainViewModel main)
    {
        _ctx = ctx;
        Main = main;
        StartAllCommand = new AsyncCommand(() => _ctx.Services.StartAllAsync());
        StopAllCommand = new AsyncCommand(() => _ctx.Services.StopAllAsync());

        Rebuild();
        _ctx.Store.Changed += (_, _) => Ui.OnUi(Rebuild);
        _ctx.Services.StatusChanged += (_, e) => Ui.OnUi(() =>
        {
            foreach (var item in Items.Where(i => i.Package.Id.Equals(e.PackageId, StringComparison.OrdinalIgnoreCase)))
                item.Refresh();
        });
    }

    public MainViewModel Main { get; }
    public ObservableCollection<ServiceItemViewModel> Items { get; } = new();
    public ICommand StartAllCommand { get; }
    public ICommand StopAllCommand { get; }

    /// <summary>Only one PHP is on the command line, so every PHP row re-reads its flag.</summary>
    public void RefreshPathFlags()
    {
        foreach (var item in Items.Where(i => i.IsPhp)) item.RaiseOnPath();
    }

    public void RefreshUpgrades()
    {
        foreach (var item in Items) item.RaiseUpgrade();
    }

    /// <summary>One row per installed package, rebuilt when the list changes.</summary>
    private void Rebuild()
    {
        var packages = _ctx.Store.State.Packages.ToList();
        if (Items.Select(i => i.Package).SequenceEqual(packages)) return;
        Items.Clear();
        foreach (var p in packages)
        {
            var item = new ServiceItemViewModel(_ctx, p, this);
            item.Refresh();
            Items.Add(item);
        }
    }
}
