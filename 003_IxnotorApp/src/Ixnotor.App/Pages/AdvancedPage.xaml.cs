using Microsoft.UI.Xaml.Controls;

namespace Ixnotor.App.Pages;

/// <summary>
/// 高级：规则编辑器。从「整理」打开某条规则或新建时，带着那次请求进来，并可返回「整理」。
/// </summary>
public sealed partial class AdvancedPage : Page
{
    public AdvancedPage()
    {
        InitializeComponent();
        // Takes the pending request, if any; only a request gives the editor a way back to section
        // 1.
        var request = App.Window?.TakeAdvancedRequest();
        Content = new RuleEditorView(request is null ? null : () => App.Window?.ShowSection(1),
            request?.Rule, request?.New ?? false);
    }
}
