/*
 * Shows scanned objects in a grid. Loading keeps the base loader as the scanner, a refresh fills
 * the model from it, and stopping clears the model; selecting a row rereads that object's header
 * for the presenter.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Media;
using Archive;
using App.Models;
using App.Views;
using FileSystems;
using CommunityToolkit.Mvvm.ComponentModel;
using App.FileDrop;
using Avalonia.Interactivity;
using Strings = AppResources.Strings;

namespace Views;

public partial class MainView : FileDropControl
{
	public readonly FileListViewModel Model = new();
	private ApfsScanner? scanner;
	public MainView()
	{
		InitializeComponent();
		this.contentView = Navigator;
		DataContext = Model;
	}
	public override void StartLoading()
	{
		base.StartLoading();
		scanner = (ApfsScanner)loader;
	}
	public override void Refresh()
	{
		base.Refresh();
		Model.LoadFiles(scanner);
	}
	public override void StopLoading()
	{
		base.StopLoading();
		Model.ClearFiles();
	}
	private void OnEntrySelectionChanged(object? sender, SelectionChangedEventArgs s)
	{
		if (EntryGrid.SelectedItem is CacheEntry entry)
		{
			try
			{
				// Reads afresh instead of using the entry's cached header; if the read throws, the
				// selection is ignored.
				var header = scanner!.ReadObject(entry.GetId());
				if (header != null)
				{
					presenter?.ApplyRecordChange(header);
				}
			}
			catch { }
		}
	}
}
