/*
 * Defines the two kinds of cleaning: caches and large folders.
 */
using System.Windows;
using System.Windows.Controls;
using DllFix.Core;
using DllFix.Ui;

namespace DllFix.Ui
{
    public enum CleanKind
    {
        Cache = 0,
        BigFolder = 1,
    }
}
