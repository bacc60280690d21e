/*
 * Base class for the ribbon commands. Its constructor registers a button definition in Inventor's
 * CommandManager and routes that definition's OnExecute event to the subclass's abstract
 * OnExecute. The Inventor application is held in a single static field shared by every button. It
 * must be assigned before any button is constructed, because the constructor dereferences it with
 * the null-forgiving operator.
 */
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;

#nullable enable

namespace PropertyTools.Commands
{
    internal abstract class CommandButton
    {
        /// <summary>
        /// This static field is shared by all CommandButton subclasses; the InventorApplication
        /// property reads and writes it.
        /// </summary>
        private static Application? s_inventorApp;

        /// <summary>
        /// Holds the exact delegate instance that was subscribed to the definition's OnExecute
        /// event.
        /// </summary>
        private ButtonDefinitionSink_OnExecuteEventHandler? m_executeHandler;

        protected CommandButton(string displayName, string internalName, CommandTypesEnum commandType, string clientId, string description, string tooltip, ButtonDisplayEnum displayType)
            : this(displayName, internalName, commandType, clientId, description, tooltip, null, null, displayType)
        {
        }

        /// <summary>
        /// Creates the button's definition in Inventor's control definitions and runs <see cref="OnExecute"/> when it is clicked.
        /// </summary>
        protected CommandButton(string displayName, string internalName, CommandTypesEnum commandType, string clientId, string description, string tooltip, System.Drawing.Icon? standardIcon, System.Drawing.Icon? largeIcon, ButtonDisplayEnum displayType)
        {
            using System.Drawing.Bitmap? standardBitmap = standardIcon?.ToBitmap();
            using System.Drawing.Bitmap? largeBitmap = largeIcon?.ToBitmap();
            // This throws NullReferenceException if InventorApplication is still null. When no
            // icon is passed, a null bitmap is handed to the converter. The temporary bitmaps are
            // disposed when the constructor ends.
            ButtonDefinition = InventorApplication!.CommandManager.ControlDefinitions.AddButtonDefinition(
                displayName,
                internalName,
                commandType,
                clientId,
                description,
                tooltip,
                PictureDispConverter.ToIPictureDisp(standardBitmap),
                PictureDispConverter.ToIPictureDisp(largeBitmap),
                displayType);
            m_executeHandler = ButtonDefinition_OnExecute;
            ButtonDefinition.OnExecute += m_executeHandler;
        }

        protected abstract void OnExecute(NameValueMap context);

        public static Application? InventorApplication
        {
            get => s_inventorApp;
            set => s_inventorApp = value;
        }

        /// <summary>
        /// Only the constructor assigns this, so it is non-null after successful construction.
        /// Subclasses still null-check it.
        /// </summary>
        public ButtonDefinition? ButtonDefinition { get; private set; }

        /// <summary>
        /// Forwards the Inventor event, with its context map, to the subclass implementation.
        /// </summary>
        private void ButtonDefinition_OnExecute(NameValueMap context)
        {
            OnExecute(context);
        }
    }
}
