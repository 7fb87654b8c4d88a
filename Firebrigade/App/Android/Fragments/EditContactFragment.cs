/*
 * Shows a form for one phone contact (a name and a number) and turns a valid entry into an add or
 * edit command sent over the bus. OnCreateView must run first, because it inflates the layout and
 * fills the widget fields that PrepareForm, AddFromContacts and Save all use. PrepareForm loads or
 * clears the form and records which contact is being edited. The Save button validates the number,
 * then sends an EditContactCommand for a contact with a positive Id or an AddContactCommand
 * otherwise.
 */
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Firestation.Shared.Commands;
using Firestation.Shared.Extensions;
using Firestation.Shared.Models;
using LorneVex.Core.Mobile.Interfaces;
using System;
using AppResource = Firebrigade.App.Android.Resource;
using LightInject;

namespace Firebrigade.App.Android.Fragments
{
    /// <summary>
    /// Edit phones fragment.
    /// </summary>
    public class EditContactFragment : global::Android.Support.V4.App.Fragment
    {
        private MainActivity _activity;
        private IAnalytics _analytics;
        private IBus _bus;
        private Button _bAdd;
        private EditText _etName;
        private EditText _etValuePhone;
        private global::Android.Support.Design.Widget.TextInputLayout _tilName;
        private global::Android.Support.Design.Widget.TextInputLayout _tilValuePhone;
        private ImageButton _ibAddFromContact;
        /// <summary>
        /// Contact loaded by PrepareForm. It is null until then, or after PrepareForm(null), in
        /// which case Save creates a new PhoneNumber here.
        /// </summary>
        private PhoneNumber _contactToEdit;

        public override global::Android.Views.View OnCreateView(global::Android.Views.LayoutInflater inflater, global::Android.Views.ViewGroup container, global::Android.OS.Bundle savedInstanceState)
        {
            // The cast throws if the hosting activity is not a MainActivity; AddFromContacts and
            // the error messages in Save both depend on it.
            _activity = (MainActivity)Activity;

            var scope = App.ContainerScope;
            _analytics = scope.GetInstance<IAnalytics>();
            _bus = scope.GetInstance<IBus>();

            var view = inflater.Inflate(Resource.Layout.editbook, container, false);
            _bAdd = view.FindViewById<Button>(Resource.Id.bAdd);
            _bAdd.Click += (a, b) => Save();
            _etName = view.FindViewById<EditText>(Resource.Id.etName);
            _tilName = view.FindViewById<global::Android.Support.Design.Widget.TextInputLayout>(Resource.Id.tilName);
            _etValuePhone = view.FindViewById<EditText>(Resource.Id.etPhone);
            _tilValuePhone = view.FindViewById<global::Android.Support.Design.Widget.TextInputLayout>(Resource.Id.tilPhone);
            _ibAddFromContact = view.FindViewById<ImageButton>(Resource.Id.ibAddFromContact);
            _ibAddFromContact.Click += (a, b) => AddFromContacts();
            return view;
        }

        /// <summary>
        /// Passing null clears both fields and marks the form as a new contact. Errors left from an
        /// earlier Save are cleared in either case.
        /// </summary>
        public void PrepareForm(PhoneNumber phone = null)
        {
            _etName.Text = phone?.Name;
            _etValuePhone.Text = phone?.Phone;
            _tilName.Error = string.Empty;
            _tilValuePhone.Error = string.Empty;
            _contactToEdit = phone;
        }

        private void AddFromContacts()
        {
            // The callback overwrites whatever the user typed, and _contactToEdit is left as it
            // is, so a picked contact still updates the contact being edited.
            _activity.PickFromContacts((phone) =>
            {
                _etName.Text = phone.Name;
                _etValuePhone.Text = phone.Phone;
            });
        }

        private void Save()
        {
            var isOk = true;
            var name = _etName.Text;
            var phone = _etValuePhone.Text;

            #region Validation
            // A blank number, or one that PhoneNumberUtils.IsGlobalPhoneNumber rejects, shows an
            // error on the phone field and stops the save; the name is never validated.
            if (string.IsNullOrWhiteSpace(phone))
            {
                isOk = false;
                _tilValuePhone.SetError(_activity, Firebrigade.App.Android.Resource.String.MsgValueCannotBeEmpty);
            }
            else if (!PhoneNumberUtils.IsGlobalPhoneNumber(phone))
            {
                isOk = false;
                _tilValuePhone.SetError(_activity, Firebrigade.App.Android.Resource.String.MsgValueBadFormat);
            }

            // An empty name falls back to the number, so name "" with phone "+123456" is saved as
            // name "+123456". A name made only of spaces is kept as typed.
            if (string.IsNullOrEmpty(name))
            {
                name = phone;
            }
            #endregion

            if (!isOk)
            {
                return;
            }

            if (_contactToEdit == null)
            {
                _contactToEdit = new PhoneNumber();
            }

            _contactToEdit.Name = name;
            _contactToEdit.Phone = phone;

            // An Id greater than zero means an existing contact, and a freshly created PhoneNumber
            // takes the add path. The local object is updated before the command is sent.
            if (_contactToEdit.Id > 0)
            {
                EditContactCommand command = new EditContactCommand(_contactToEdit.Id, name, phone);
                _bus.Send(command);
            }
            else
            {
                AddContactCommand command = new AddContactCommand(name, phone);
                _bus.Send(command);
            }
        }
    }
}
