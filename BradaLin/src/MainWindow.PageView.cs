/*
 * Holds what MainWindow keeps for one page: its form, scroll root and card panel, an optional bar
 * and bands, button lists, reset fields and a stale flag.
 */
using Avalonia.Controls;
using BradaLin.Core;
using System.Collections.Generic;

namespace BradaLin
{
public partial class MainWindow : Window
{
    private sealed class PageView
    {
        public required Core.Page Page;
        public required Views.Form Form;
        public required ScrollViewer Root;
        public required StackPanel Cards;
        public bool HasBar;
        public Control? Bands;
        public readonly List<Button> RunButtons = [];
        public string BarTitle = "";
        public readonly List<Button> BarButtons = [];
        public List<Field> ResetFields = [];
        /// <summary>
        /// Starts as true for every new view.
        /// </summary>
        public bool Stale = true;
    }
}
}
