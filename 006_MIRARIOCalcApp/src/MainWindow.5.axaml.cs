/*
 * Builds the main window's content at construction: fixed Greek labels fill the utility bar, and a
 * menu bar from the shared menu service is placed in the top grid row.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MIRARIO.Calc.App.Services;
using MIRARIO.Calc.App.ViewModels;
using MIRARIO.Calc.Data.Repositories;

namespace MIRARIO.Calc.App;

public partial class MainWindow : Window
{
    private readonly Action<string>? _navigateToAddProduct;

    public MainWindow()
    {
        _navigateToAddProduct = null;

        InitializeComponent();

        // Initialize utility bar items
        ItemsControl.ItemsSource = new List<string>
        {
            "Σχόλια", "Ζ.Ε", "Ανάλυση", "Πολλαπλασιαστικοί Συντελεστές",
            "Ιστορικό Αλλαγών", "Εκτυπώσεις", "Εύρεση Ζύγου"
        };

        // Create the shared menu bar
        IMenuService? menuService = MenuService.Instance();
        // The add-product callback is always null here, so the file menu gets no navigation
        // action.
        AppMenuItem[] fileMenus = menuService.GetFileMenuItems(_navigateToAddProduct);
        AppMenuItem[] editMenus = [];

        MenuBar appMenu = menuService.BuildMenuBar(false, fileMenus, editMenus);
        // The grid row is set before the menu is added, which puts it in row zero.
        Grid.SetRow(appMenu, 0);
        RootGrid.Children.Add(appMenu);
    }
}
