/*
 * Nested handler classes turn Send-tab and contacts-list events into calls on the owning MainForm,
 * holding almost no logic of their own. Handlers for longer work are async and await form.Run with
 * a MainForm method, while filter edits call Requery directly. The contacts list is virtual, so
 * rows are built on request by index, column clicks queue a sort, and paging moves a zero-based
 * page index that the one-based page box mirrors.
 */
using System.Text.Json;
using Font = System.Drawing.Font;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;

namespace MiteRa.Desktop;

/// <summary>The handlers of the Send tab's and the contacts' buttons.</summary>
public sealed partial class MainForm : Form
{
    private sealed partial class ComposeHandlers
    {
        /// <summary>
        /// If _subjectLast is set, the text replaces the subject box's current selection and focus
        /// goes back to it; otherwise the text is inserted into the editor through Run.
        /// </summary>
        internal async void InsertPlaceholder(string text)
        {
            if (form._subjectLast)
            {
                form._subject.SelectedText = text;
                form._subject.Focus();
                return;
            }

            await form.Run(() => form._editor.InsertTextAsync(text));
        }

        internal async void OnShowTemplates(object? sender, EventArgs e)
        {
            await form.Run(form.ShowSmsTemplates);
        }

        internal async void OnSaveTemplate(object? sender, EventArgs e)
        {
            await form.Run(form.SaveSmsTemplate);
        }

        internal async void OnTestSend(object? sender, EventArgs e)
        {
            await form.Run(form.ShowTestSend);
        }

        internal async void OnSendNow(object? sender, EventArgs e)
        {
            await form.Run(form.SendNow);
        }
    }

    private sealed partial class ContactsHandlers
    {
        /// <summary>
        /// toGroup and allToGroup are the buttons that OnMoveToGroup and OnAllToGroup pass to
        /// GroupMenu.
        /// </summary>
        public MainForm form;
        public Button toGroup;
        public Button allToGroup;

        internal async void OnImport(object sender, EventArgs e)
        {
            await form.Run(form.ImportContacts);
        }

        internal async void OnAdd(object sender, EventArgs e)
        {
            await form.Run(form.AddContact);
        }

        internal void OnFilterChanged1(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged2(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnMoveToGroup(object sender, EventArgs e)
        {
            // The selected rows go to the group through AddSelectedToGroup, while OnAllToGroup
            // passes AddFilteredToGroup for the whole filtered result.
            form.GroupMenu(toGroup, form.AddSelectedToGroup);
        }

        internal void OnAllToGroup(object sender, EventArgs e)
        {
            form.GroupMenu(allToGroup, form.AddFilteredToGroup);
        }

        internal async void OnShowPurchases(object sender, EventArgs e)
        {
            await form.Run(form.ShowPurchases);
        }

        internal async void OnShowMessages(object sender, EventArgs e)
        {
            await form.Run(form.ShowContactMessages);
        }

        internal void OnResetFilters(object sender, EventArgs e)
        {
            // _refillingFacets stays true while every filter box, date box and field below is
            // reset. It is cleared before the single Requery at the end.
            form._refillingFacets = true;
            foreach (var f in form.FilterBoxes)
            {
                f.Clear();
            }

            foreach (var f in form.DateBoxes)
            {
                f.Checked = false;
            }

            form._cSearch.Text = "";
            form._minTotal.Text = "";
            form._minBalance.Text = "";
            // The defaults are: ERP-active checked, removed unchecked, and each combo set to its
            // first entry, so each combo needs at least one item.
            form._fErpActive.Checked = true;
            form._fRemoved.Checked = false;
            form._fSource.SelectedIndex = 0;
            form._fGdpr.SelectedIndex = 0;
            form._fReach.SelectedIndex = 0;
            form._refillingFacets = false;
            form.Requery();
        }

        internal void OnFilterChanged3(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged4(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged5(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged6(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged7(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged8(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal async void OnReloadFacets1(object sender, EventArgs e)
        {
            // OnReloadFacets1 and OnReloadFacets2 both pass true to ReloadPurchaseFacets.
            await form.Run(() => form.ReloadPurchaseFacets(true));
        }

        internal async void OnReloadFacets2(object sender, EventArgs e)
        {
            await form.Run(() => form.ReloadPurchaseFacets(true));
        }

        internal void OnFilterChanged9(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnFilterChanged10(object sender, EventArgs e)
        {
            form.Requery();
        }

        internal void OnRetrieveContact(object sender, RetrieveVirtualItemEventArgs e)
        {
            // Rows of the virtual list are made on request from the row index and are not held by
            // the ListView.
            e.Item = form.ContactItem(e.ItemIndex);
        }

        internal void OnContactSelectionChanged(object sender, EventArgs e)
        {
            form.UpdateContactFooter();
        }

        internal void OnContactColumnClick(object sender, ColumnClickEventArgs e)
        {
            ColumnSort sort = new ColumnSort();
            sort.handlers = this;
            // A column index at or past the length of ContactSortKeys is ignored; with five keys,
            // clicking column 5 returns here.
            if (e.Column >= ContactSortKeys.Length)
            {
                return;
            }

            sort.column = e.Column;
            // BeginInvoke queues the sort, so it runs after this click event has returned.
            form.BeginInvoke(new Action(sort.Sort));
        }

        internal void OnContactRangeSelected(object sender, ListViewVirtualItemsSelectionRangeChangedEventArgs e)
        {
            form.UpdateContactFooter();
        }

        internal async void OnFirstPage(object sender, EventArgs e)
        {
            await form.GoToPage(0);
        }

        internal async void OnPreviousPage(object sender, EventArgs e)
        {
            // No bound is checked here; on page 0 this passes -1 to GoToPage, and OnNextPage
            // passes one past the current index.
            await form.GoToPage(form._cPageIndex - 1);
        }

        internal async void OnNextPage(object sender, EventArgs e)
        {
            await form.GoToPage(form._cPageIndex + 1);
        }

        internal async void OnPageBoxChanged(object sender, EventArgs e)
        {
            // The box is one-based, so a value of 3 goes to page index 2. No page change is made
            // while _cPaging is set.
            if (!form._cPaging)
            {
                await form.GoToPage((int)form._cPageBox.Value - 1);
            }
        }
    }
}
