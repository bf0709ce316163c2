/*
 * A minimal view model built on the local ViewModelBase that exposes one fixed greeting string;
 * its constructor sets nothing else, so the greeting is its only state.
 */
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform;
using BelbeTec.Controllers;
using BelbeTec.Models;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using BelbeTec.IPC;
using BelbeTec.Helpers;
using Avalonia.Data.Core;
using Avalonia.Labs.Input;
using Zaldelin.Shared.ViewModels;
using System.Text.Json;
using Avalonia.Threading;
namespace BelbeTec.ViewModels;

public class MainWindowViewModel_OLD : ViewModelBase
{
    public string Greeting { get; } = "Welcome to Avalonia!";
    public MainWindowViewModel_OLD()
    {
    }
}
