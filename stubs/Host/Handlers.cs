// Stand-in for the phone platform: the handlers that tie the window, the Shell and each shown
// page to the platform (here the platform view is a plain object; the host draws the page as
// text), and the named font sizes that a platform registers for XAML's FontSize="Small".
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace Host;

sealed class WindowStubHandler : ElementHandler<IWindow, object>
{
    public WindowStubHandler() : base(new PropertyMapper<IWindow, WindowStubHandler>())
    {
    }

    protected override object CreatePlatformElement() => new object();
}

sealed class PageStubHandler : ViewHandler<IView, object>
{
    public PageStubHandler() : base(new PropertyMapper<IView, PageStubHandler>())
    {
    }

    protected override object CreatePlatformView() => new object();
}

/// <summary>The sizes that named font sizes (FontSize="Small") stand for, as a phone gives them.</summary>
#pragma warning disable CS0612, CS0618
sealed class FontNamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 14,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Body => 16,
        NamedSize.Caption => 12,
        NamedSize.Header => 96,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 16,
        _ => 14
    };
}
#pragma warning restore CS0612, CS0618
