/*
 * Takes the LoginViewModel from the DataContext when the control loads, reads its user email list
 * and starts a Keycloak sign-in at once. The Keycloak browser object shows its pages by setting
 * the URI of the embedded webView. The view model's IsLoading flag keeps load-time and
 * button-triggered attempts from running in parallel. When a page loads successfully, CSS is
 * injected into it and an overlay fades out before the web view is shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Data;
using Avalonia.Threading;
using Avalonia.Layout;
using BelbeTec.ViewModels;
using System.Data.SqlTypes;
using System.Text.Json;
using System.Security.Cryptography;
using MsBox.Avalonia.Models;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using BelbeTec.Helpers;
using BelbeTec.Controllers;
using Serilog;

namespace BelbeTec.UserControls;

public partial class Login : UserControl
{
	List<string> emails { get; set; }
	public LoginViewModel vm { get; set; }
	private bool _browserVisible = false;

	public Login()
	{
		InitializeComponent();
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		// DataContext must already be a LoginViewModel when Loaded fires, or the cast throws.
		vm = (LoginViewModel)DataContext;
		emails = vm.GetUsersEmail();

		// The task is discarded so the Loaded handler returns at once while sign-in continues
		// asynchronously.
		_ = StartKeycloakLoginAsync();
	}

	private async Task StartKeycloakLoginAsync()
	{
		// A button click during an attempt already in progress returns here instead of starting a
		// second login.
		if (vm.IsLoading)
			return;

		vm.IsLoading = true;

		// This callback is how the browser drives the embedded view: each URI it hands over
		// becomes the webView's Source.
		var browser = new KeycloakBrowser(uri => webView.Source = uri);
		var success = await vm.LoginWithKeycloak(browser);

		if (success)
		{
			// IsLoading is left true on success, so no further attempt can start from this
			// control.
			AuthController.isNewLogin = true;

			if (vm.ChangeToSecondViewCommand.CanExecute(null))
				vm.ChangeToSecondViewCommand.Execute(null);
		}
		else
		{
			// Clearing the flag only on failure is what lets the button start a new attempt.
			vm.IsLoading = false;
		}
	}

	private async void btn_login_keycloak_Click(object? sender, RoutedEventArgs e)
	{
		await StartKeycloakLoginAsync();
	}

	private async void WebView_NavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs args)
	{
		if (args.IsSuccess)
		{
			_browserVisible = true;

			// A styling failure is only logged, so the fade and reveal below still run.
			try { await InjectLoginStyleAsync(); }
			catch (Exception ex) { Log.ForContext<Login>().Warning(ex, "Could not style the login page"); }

			// i counts from 20 down to 0, so opacity steps 1.0, 0.95, …, 0.0 over 21 frames of 15
			// ms each (about 315 ms plus scheduling).
			for (int i = 20; i >= 0; i--)
			{
				webViewOverlay.Opacity = i / 20.0;
				await Task.Delay(15);
			}
			webViewOverlay.IsVisible = false;
			webView.IsVisible = true;
		}
	}

	private Task InjectLoginStyleAsync()
	{
		// The script appends a style element to head or, failing that, documentElement. If neither
		// exists yet, it retries once on DOMContentLoaded. The CSS makes the page background
		// transparent and restyles the login card, button, fields and header border.
		return webView.InvokeScript(@"
                      (function() {
                          function inject() {
                          var parent = document.head || document.documentElement;
                          if (!parent) return false;
                          var style = document.createElement('style');
                          style.textContent = `
                              
                            .pf-v5-c-login__container {
                            }
                            .pf-v5-c-login {
                              background: transparent;
                            }
                            .pf-v5-c-login__main {
                              background: white;
                              color: #6a6a6a;
                              box-shadow: 0 0 8px #0000004f;
                              border-radius: 15px;
                              overflow: hidden;
                            }
                            #kc-login {
                              border-radius: 8px;
                              background: #52b2ff;
                            }
                            #username {
                              border-radius: 8px;
                            }
                            .pf-v5-c-form-control {
                              background: white;
                            }
                            .pf-v5-c-login__main-header {
                              border-top: 6px solid #52b2ff;
                            }
                            .pf-v5-c-check__label {
                              color: #7d7d7d;
                            }
                            #keycloak-bg {
                              background: transparent;
                            }
                          `;
                          parent.appendChild(style);
                          return true;
                          }
                          if (!inject())
                              document.addEventListener('DOMContentLoaded', inject, { once: true });
                      })();
                  ");
	}

	private string _currentInput = "";
	private string _currentSuggestion = "";
}
