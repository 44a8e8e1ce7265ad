using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using App.Core;
using App.Views;
using Archive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FileSystems;
using FormatHandler = Imaging.FormatHandler;
using FormatRegistry = Imaging.FormatRegistry;
using Variant = Imaging.Variant;
namespace App.Dialogs;
#nullable enable
public partial class FileViewer : UserControl{
    public readonly ScanViewModel ViewModel;
    private bool isUnloaded;
    private readonly DiskVolume diskVolume;
    private EntryFlags? currentEntry;
    private bool isDragging;
    private Point dragStart;
    private Vector dragStartOffset;
    private readonly Cursor busyCursor = new Cursor(StandardCursorType.AppStarting);
    private TextEncoding textEncoding = TextEncoding.Utf8;
    private CoreHelpers.Holder loadRequest = new CoreHelpers.Holder();
    private readonly CoreHelpers.Holder spareRequest = new CoreHelpers.Holder();
    private CoreHelpers.Holder textRequest = new CoreHelpers.Holder();
    private readonly CoreHelpers.Holder otherRequest = new CoreHelpers.Holder();
    public FileViewer() : this(null)
    {
    }

    public FileViewer(DiskVolume volume)
    {
    	InitializeComponent(true);
    	diskVolume = volume;
    	ViewModel = new ScanViewModel();
    	DataContext = this.ViewModel;
    	if(Design.IsDesignMode){
    		this.ViewModel.GetResults().Add(new InfoReport.ReportItem(AppResources.Strings.Hl(), AppResources.Strings.HM()));
    		this.ViewModel.GetResults().Add(new InfoReport.ReportItem(AppResources.Strings.Hm(), AppResources.Strings.HN()));
    		return;
    	}
    	if(volume != null){
    		PageSpinner.Maximum = (decimal)(volume.GetSize()/volume.GetSectorSize() - 1);
    	}
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
    	isUnloaded = true;
    	loadRequest.IsSet = true;
    	spareRequest.IsSet = true;
    	textRequest.IsSet = true;
    	otherRequest.IsSet = true;
    	base.OnUnloaded(e);
    }

    public void LoadEntry(EntryFlags entry)
    {
    	TopLevel? topLevel = TopLevel.GetTopLevel(this);
    	if(topLevel != null){
    		topLevel.Cursor = this.busyCursor;
    	}
    	loadRequest.IsSet = true;
    	CoreHelpers.Holder request = new CoreHelpers.Holder();
    	request.Value = entry;
    	loadRequest = request;
    	new Thread(LoadEntryWorker).Start(this.loadRequest);
    }

    private void LoadEntryWorker(object? state)
    {
    	CoreHelpers.Holder request = (CoreHelpers.Holder)state!;
    	LoadJob job = new LoadJob();
    	job.Owner = this;
    	job.Entry = (EntryFlags)request.Value;
    	job.LoadedImage = null;
    	job.Text = AppResources.Strings.l();
    	job.ContentKind = Variant.Unknown;
    	job.PageIndex = 0L;
    	job.Metadata = new InfoReport();
    	job.Buffer = new byte[512];
    	Stream? stream = null;
    	try{
    		lock(diskVolume){
    			if(request.IsSet){
    				return;
    			}
    			EntryBase? archiveEntry = job.Entry as EntryBase;
    			if(archiveEntry != null && archiveEntry.Archive != null){
    				stream = new MemoryStream();
    				archiveEntry.Archive.Extract(archiveEntry, stream, (ulong)(archiveEntry.Archive.IsLink(archiveEntry) ? 65536 : 32000000));
    				job.Entry.Offset = archiveEntry.Archive.GetDataOffset(archiveEntry);
    				job.PageIndex = job.Entry.Offset/diskVolume.GetSectorSize();
    				stream.Seek(0L, SeekOrigin.Begin);
    				stream.ReadExactly(job.Buffer, 0, (int)Math.Min(stream.Length, (long)job.Buffer.Length));
    				FormatHandler? handler = null;
    				foreach(FormatHandler candidate in FormatRegistry.Handlers()){
    					if(candidate.Detect(job.Buffer, null, 0L) != null){
    						handler = candidate;
    						break;
    					}
    				}
    				if(handler != null){
    					stream.Seek(0L, SeekOrigin.Begin);
    					handler.Read2(stream, ref job.LoadedImage, ref job.Text, ref job.ContentKind, job.Metadata, false);
    				}
    			}else if(job.Entry.Format != null){
    				job.PageIndex = job.Entry.Offset/diskVolume.GetSectorSize();
    				using(VolumeStream volumeStream = new VolumeStream(diskVolume, job.Entry.Offset, job.Entry.Format.HasFixedSize() ? (job.Entry.Size < job.Buffer.Length ? job.Buffer.Length : job.Entry.Size) : diskVolume.GetSize()-job.Entry.Offset)){
    					volumeStream.ReadExactly(job.Buffer, 0, job.Buffer.Length);
    					volumeStream.Seek(0L, SeekOrigin.Begin);
    					job.Entry.Format.Handler.Read2(volumeStream, ref job.LoadedImage, ref job.Text, ref job.ContentKind, job.Metadata, false);
    				}
    			}
    		}
    	}catch(Exception ex){
    		CoreHelpers.Log(AppResources.Strings.Hn()+ex.Message);
    	}finally{
    		CoreHelpers.DisposeQuietly(stream);
    	}
    	if(request.IsSet || isUnloaded){
    		return;
    	}
    	Dispatcher.UIThread.InvokeAsync(job.ApplyToView);
    }

    public void SetSpinnerValue(long offset)
    {
    	PageSpinner.Value = (decimal)(offset/diskVolume.GetSectorSize());
    }

    public void OnTabChanged(object? sender, SelectionChangedEventArgs e)
    {
    	OnPageNumberChanged(sender, null);
    }

    public void OnPageNumberChanged(object? sender, NumericUpDownValueChangedEventArgs? e)
    {
    	if(Design.IsDesignMode || NumericTab == null || NumericTab.IsSelected == false){
    		return;
    	}
    	textRequest.IsSet = true;
    	textRequest = new CoreHelpers.Holder();
    	textRequest.Value = PageSpinner.Value;
    	new Thread(LoadTextWorker).Start(this.textRequest);
    }

    public void LoadTextWorker(object? state)
    {
    	CoreHelpers.Holder request = (CoreHelpers.Holder)state!;
    	TextJob job = new TextJob();
    	job.Owner = this;
    	long page = request.Value is decimal pageValue ? (long)pageValue : 0L;
    	byte[] buffer = new byte[diskVolume.GetSectorSize() < 512 ? 512 : diskVolume.GetSectorSize()];
    	job.Text = AppResources.Strings.l();
    	try{
    		lock(diskVolume){
    			if(request.IsSet){
    				return;
    			}
    			diskVolume.SeekTo(page*diskVolume.GetSectorSize());
    			diskVolume.ReadBytes(buffer, 0, buffer.Length);
    		}
    		job.Text = FormatHexDump(buffer);
    	}catch(Exception ex){
    		CoreHelpers.Log("analyze error:\n"+ex.Message);
    	}
    	if(request.IsSet){
    		return;
    	}
    	Dispatcher.UIThread.InvokeAsync(job.ApplyText);
    }

    private string FormatHexDump(byte[] data)
    {
    	StringBuilder builder = new StringBuilder(32*1024);
    	string line;
    	const int bytesPerLine = 16;
    	byte[] lineBytes = new byte[bytesPerLine];
    	int lineCount = data.Length/bytesPerLine;
    	int position = 0;
    	for(int lineIndex = 0;lineIndex<lineCount;lineIndex++){
    		line = position.ToString("X8")+"  ";
    		for(int column = 0;column<bytesPerLine;column++, position++){
    			line += data[position].ToString("X2")+" ";
    			lineBytes[column] = data[position];
    			if(textEncoding == TextEncoding.Ebcdic && lineBytes[column] < 64){
    				lineBytes[column] = 75;
    			}else if(lineBytes[column] < 32){
    				lineBytes[column] = 46;
    			}
    		}
    		string text = "";
    		if(textEncoding == TextEncoding.Ascii){
    			text = Encoding.ASCII.GetString(lineBytes);
    		}else if(textEncoding == TextEncoding.Utf8){
    			text = CoreHelpers.Windows1252Encoding.GetString(lineBytes);
    		}else if(textEncoding == TextEncoding.Ansi){
    			text = Encoding.GetEncoding(AppResources.Strings.Hp()).GetString(lineBytes);
    		}else if(textEncoding == TextEncoding.Ebcdic){
    			text = Encoding.GetEncoding(AppResources.Strings.HQ()).GetString(lineBytes);
    		}
    		builder.Append(line);
    		builder.Append("   ");
    		builder.Append(text);
    		builder.Append("\r\n");
    	}
    	return builder.ToString();
    }

    private void OnEncodingChanged(object? sender, SelectionChangedEventArgs e)
    {
    	if(Design.IsDesignMode || NumericTab == null || NumericTab.IsSelected == false){
    		return;
    	}
    	if(EncodingSelector.SelectedIndex == 0){
    		textEncoding = TextEncoding.Ascii;
    	}else if(EncodingSelector.SelectedIndex == 1){
    		textEncoding = TextEncoding.Utf8;
    	}else if(EncodingSelector.SelectedIndex == 2){
    		textEncoding = TextEncoding.Ansi;
    	}else if(EncodingSelector.SelectedIndex == 3){
    		textEncoding = TextEncoding.Ebcdic;
    	}
    	OnPageNumberChanged(sender, null);
    }

    private static string DecodeText(byte[] data, int offset, int count)
    {
    	string text = "";
    	if(count > 3){
    		if(data[offset] == 255 && data[offset+1] == 254){
    			text = Encoding.Unicode.GetString(data, offset+2, count-2);
    		}else if(data[offset] == 254 && data[offset+1] == 255){
    			text = Encoding.BigEndianUnicode.GetString(data, offset+2, count-2);
    		}else if(data[offset] == 239 && data[offset+1] == 187 && data[offset+2] == 191){
    			text = Encoding.UTF8.GetString(data, offset+3, count-3);
    		}else if(data[offset] == 43 && data[offset+1] == 47 && data[offset+2] == 118){
    			text = Encoding.UTF7.GetString(data, offset+3, count-3);
    		}
    	}
    	if(text.Length == 0){
    		text = CoreHelpers.ExtractPrintableStrings(data, offset, data.Length);
    	}
    	if(text.Contains('\n') && text.Contains('\r') == false){
    		text = text.Replace("\n", "\r\n");
    	}
    	return text;
    }

    private void OnFitClicked(object? sender, RoutedEventArgs e)
    {
    	SetFitMode(true);
    }

    private void OnNativeClicked(object? sender, RoutedEventArgs e)
    {
    	SetFitMode(false);
    }

    private void SetFitMode(bool fit)
    {
    	ViewModel.SetIsScanning(fit);
    	if(fit){
    		this.ImageScroller.IsVisible = false;
    		this.PreviewImage.IsVisible = true;
    	}else{
    		this.PreviewImage.IsVisible = false;
    		this.ImageScroller.IsVisible = true;
    		ImageScroller.Offset = new Vector(0, 0);
    	}
    }

    private void OnImagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
    	if(e.GetCurrentPoint(DraggableImage).Properties.IsLeftButtonPressed == false){
    		return;
    	}
    	isDragging = true;
    	dragStart = e.GetPosition(ImageScroller);
    	dragStartOffset = ImageScroller.Offset;
    	DraggableImage.Cursor = new Cursor(StandardCursorType.SizeAll);
    	e.Pointer.Capture(DraggableImage);
    	e.Handled = true;
    }

    private void OnImagePointerMoved(object? sender, PointerEventArgs e)
    {
    	if(isDragging == false){
    		return;
    	}
    	Point position = e.GetPosition(ImageScroller);
    	Point delta = dragStart-position;
    	ImageScroller.Offset = new Vector(dragStartOffset.X+delta.X, dragStartOffset.Y+delta.Y);
    	e.Handled = true;
    }

    private void OnImagePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
    	if(isDragging == false){
    		return;
    	}
    	isDragging = false;
    	DraggableImage.Cursor = Cursor.Default;
    	e.Pointer.Capture(null);
    	e.Handled = true;
    }

    private sealed class LoadJob
    {
        public FileViewer Owner = null!;
        public EntryFlags Entry = null!;
        public InfoReport Metadata = null!;
        public long PageIndex;
        public Variant ContentKind;
        public System.Drawing.Image? LoadedImage;
        public string Text = "";
        public byte[] Buffer = null!;

        internal void ApplyToView()
        {
            if(Owner.isUnloaded){
                return;
            }
            try{
                try{
                    try{
                        if(Entry is EntryBase){
                            Metadata.AddItem(AppResources.Strings.JI(), Entry.Size, true);
                        }else{
                            Metadata.AddItem(AppResources.Strings.Zx(), Entry.Size, true);
                            if(Entry.Description != null && Entry.Description.Length > 0){
                                Metadata.AddItem(AppResources.Strings.ZY(), Entry.Description);
                            }
                        }
                        Metadata.AddItem(AppResources.Strings.Ji(), Entry.Offset, true);
                    }catch{
                    }
                    Owner.currentEntry = Entry;
                    if((decimal)PageIndex >= Owner.PageSpinner.Minimum && (decimal)PageIndex <= Owner.PageSpinner.Maximum){
                        Owner.PageSpinner.Value = (decimal)PageIndex;
                    }
                    Owner.ViewModel.GetResults().Clear();
                    Owner.ViewModel.GetResults().AddRange(Metadata.GetItems());
                    if(ContentKind == Variant.Unknown && LoadedImage == null){
                        Text = DecodeText(Buffer, 0, Buffer.Length);
                        if(Text.Length > 8 || Text.Length > Owner.currentEntry.Size/2L){
                            if(!Text.Contains(AppResources.Strings.Zy())){
                                ContentKind = Variant.Text2;
                            }
                        }
                    }
                    Owner.PageCarousel.SelectedIndex = 0;
                    Owner.PreviewImage.Source = null;
                    Owner.DraggableImage.Source = null;
                    if(ContentKind == Variant.Text2){
                        Owner.ContentBox.IsVisible = true;
                        Owner.PageCarousel.SelectedIndex = 1;
                    }else if(ContentKind == Variant.Image2){
                        Owner.PageCarousel.SelectedIndex = 1;
                    }
                    if(LoadedImage != null){
                        try{
                            Bitmap bitmap = LoadedImage.TheImage;
                            if(Owner.ViewModel.GetHasResults()){
                                if(LoadedImage.Width > 1024 || LoadedImage.Height > 1024){
                                    double scale = Math.Min(1024d/LoadedImage.Width, 1024d/LoadedImage.Height);
                                    int width = Math.Max(1, (int)(LoadedImage.Width*scale));
                                    int height = Math.Max(1, (int)(LoadedImage.Height*scale));
                                    bitmap = LoadedImage.TheImage.CreateScaledBitmap(new PixelSize(width, height), BitmapInterpolationMode.HighQuality);
                                }
                            }
                            if(Owner.ViewModel.GetIsScanning()){
                                if(Owner.ViewerPanel.Bounds.Width > LoadedImage.Width && Owner.ViewerPanel.Bounds.Height > LoadedImage.Height){
                                    Owner.PreviewImage.Stretch = Stretch.None;
                                }else{
                                    Owner.PreviewImage.Stretch = Stretch.Uniform;
                                }
                                Owner.PreviewImage.Source = bitmap;
                                Owner.PreviewImage.IsVisible = true;
                                Owner.ImageScroller.IsVisible = false;
                                Owner.DraggableImage.Source = bitmap;
                            }else{
                                Owner.PreviewImage.IsVisible = false;
                                Owner.PreviewImage.Source = bitmap;
                                Owner.DraggableImage.Source = bitmap;
                                Owner.ImageScroller.IsVisible = true;
                                Owner.ImageScroller.Offset = new Vector(0, 0);
                            }
                            Owner.PageCarousel.SelectedIndex = 2;
                        }catch(Exception ex){
                            CoreHelpers.Log("upload image error:\n"+ex.Message);
                        }
                    }
                    if(Text.Length > 65536){
                        Text = string.Concat(Text.Substring(0, 65536), AppResources.Strings.Zz());
                    }
                    Owner.ContentBox.Text = Text;
                }catch(Exception ex){
                    CoreHelpers.Log("error:\n"+ex.Message);
                }
            }finally{
                TopLevel? topLevel = TopLevel.GetTopLevel(Owner);
                if(topLevel != null){
                    topLevel.Cursor = Cursor.Default;
                }
            }
        }
    }

    private sealed class TextJob
    {
        public FileViewer Owner = null!;
        public string Text = "";

        internal void ApplyText()
        {
            if(Owner.isUnloaded){
                return;
            }
            try{
                Owner.TextOutput.Text = Text;
            }catch(Exception ex){
                CoreHelpers.Log("analyze error:\n"+ex.Message);
            }
        }
    }

    private enum TextEncoding
    {
        Ascii = 0,
        Utf8 = 1,
        Ansi = 2,
        Ebcdic = 3,
    }
}
