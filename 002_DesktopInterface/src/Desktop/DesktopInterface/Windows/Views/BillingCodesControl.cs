using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Contracts;
using DesktopInterface.BillingCodes;
using LocalizedResources = Localization.Properties.Resources;

namespace DesktopInterface.Windows.Views
{
    /// <summary>
    /// The billing code tree of the user (children are loaded when a code is expanded); the chosen code is selected
    /// through the cache.
    /// </summary>
    public class BillingCodesControl : UserControl
    {
        readonly IBillingCodesCache billingCodesCache;
        readonly TreeView codeTree = new TreeView { MinWidth = 260, MinHeight = 160 };

        public BillingCodesControl(IBillingCodesCache billingCodesCache, string jobTitle)
        {
            this.billingCodesCache = billingCodesCache;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = string.Format(LocalizedResources.BillingCodesControl_Prompt, jobTitle) });
            panel.Children.Add(codeTree);
            panel.Children.Add(DialogParts.Buttons(Select));
            Content = panel;

            Loaded += async (sender, args) => await LoadRoots();
        }

        public long? SelectedBillingCode { get; private set; }

        async Task LoadRoots()
        {
            codeTree.Items.Clear();
            foreach (var code in await billingCodesCache.GetRoots())
            {
                codeTree.Items.Add(CreateItem(code));
            }
        }

        TreeViewItem CreateItem(BillingCode code)
        {
            var item = new TreeViewItem { Header = code.Id, Tag = code };
            if (code.HasChildren)
            {
                var childrenLoaded = false;
                item.Items.Add(string.Empty);
                item.Expanded += async (sender, args) =>
                {
                    if (args.OriginalSource != item || childrenLoaded)
                    {
                        return;
                    }

                    childrenLoaded = true;
                    item.Items.Clear();
                    foreach (var child in await billingCodesCache.GetChildren(code))
                    {
                        item.Items.Add(CreateItem(child));
                    }
                };
            }

            return item;
        }

        async void Select()
        {
            if (!(codeTree.SelectedItem is TreeViewItem { Tag: BillingCode code }))
            {
                return;
            }

            if (await billingCodesCache.SelectCode(code))
            {
                SelectedBillingCode = code.Id;
                Window.GetWindow(this).DialogResult = true;
                return;
            }

            await LoadRoots();
        }
    }
}
