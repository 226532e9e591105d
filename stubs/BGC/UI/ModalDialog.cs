// Stand-in for the BGC tools' modal dialog (BGC.UI.Dialogs.ModalDialog): it logs the dialog and
// keeps it, with its callback, until the host presses one of its buttons.
using System;
using UnityEngine;

namespace BGC.UI.Dialogs
{
    public static class ModalDialog
    {
        public enum Mode
        {
            OK,
            YesNo
        }

        public enum Response
        {
            OK,
            Yes,
            No,
            A,
            B,
            C
        }

        private static Action<Response> callback;

        public static bool IsShowing { get; private set; }
        public static string Title { get; private set; }
        public static string Body { get; private set; }

        public static void ShowSimpleModal(Mode mode, string title, string body, Action<Response> callback = null) =>
            Show(title, body, mode == Mode.OK ? new[] { "OK" } : new[] { "Yes", "No" }, callback);

        /// <summary>Up to three buttons, answering A, B and C; an empty text is no button.</summary>
        public static void ShowCustomSimpleModal(string title, string body, string buttonA, string buttonB, string buttonC,
            Action<Response> callback) =>
            Show(title, body, Array.FindAll(new[] { buttonA, buttonB, buttonC }, b => !string.IsNullOrEmpty(b)), callback);

        private static void Show(string title, string body, string[] buttons, Action<Response> callback)
        {
            Title = title;
            Body = body;
            ModalDialog.callback = callback;
            IsShowing = true;
            Debug.Log($"Dialog \"{title}\": {body} [{string.Join(", ", buttons)}]");
        }

        /// <summary>What a user's press of a dialog button does: closes it and calls its callback.</summary>
        public static void Press(Response response)
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            Action<Response> pending = callback;
            callback = null;
            pending?.Invoke(response);
        }
    }
}
