/*
 * Supplies the product description used for installation and file associations, and starts the WPF
 * application unless App.HandleDirectArgs reports that the command-line arguments were already
 * handled without the UI.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MelriLor.Shared;

public static class ProductInfo
{
    static InstallableProductSummary? cachedSummary;

    public static Assembly GetAssembly() => typeof(ProductInfo).Assembly;

    /// <summary>
    /// Built on first read and stored in cachedSummary, so later reads reuse the cached summary;
    /// the version string comes from this assembly's version.
    /// </summary>
    public static InstallableProductSummary ProductSummary => cachedSummary ?? (cachedSummary = new InstallableProductSummary
    {
        ProductName = "CodeVROOM",
        ProductVersion = GetAssembly().GetName().Version.ToString(),
        MainExeName = "CodeVROOM.exe",
        ProductURL = "https://product.example/",
        ShellProgID = "Dravidor.CodeVROOM.Project",
        FileExtensions = new[]
        {
            new AssociatedFileExtension { Extension=".sysproj", Description="CodeVROOM Project"},
            new AssociatedFileExtension { Extension=".sysworkspace", Description="CodeVROOM workspace"}
        }
    }).Value;
}

namespace SyreRix
{
    /// <summary>
    /// Interaction logic for ProductLogo.xaml
    /// </summary>
    public partial class ProductLogo : UserControl
    {
        public ProductLogo()
        {
            InitializeComponent();
        }
    }

    public class Program
    {
        /// <summary>
        /// WPF requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // A true result ends Main before any App or window is created.
            if (App.HandleDirectArgs())
                return;

            var app = new App();
            app.Run();
        }
    }
}
