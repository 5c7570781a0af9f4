/*
 * Entry point: Main runs on an STA thread as WPF requires. RunApp builds App, whose constructor
 * sets up logging and services, loads App.xaml through InitializeComponent, then blocks in Run
 * until Shutdown.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Alrato.Core.FsSettings;
using Alrato.Core.Utils;
using SoldaTor.Client.ViewModels;
using SoldaTor.Client.Services;
using SoldaTor.Client.Utils;
using SoldaTor.Client.Views;
using SoldaTor.HttpApi;
using Serilog;
using System;
using System.Runtime.CompilerServices;

namespace SoldaTor.Client
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            RunApp();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunApp()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
