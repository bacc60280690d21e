using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;

#nullable enable

namespace PropertyTools.Commands
{
    internal abstract class CommandButton
    {
        private static Application? s_inventorApp;

        private ButtonDefinitionSink_OnExecuteEventHandler? m_executeHandler;

        protected abstract void OnExecute(NameValueMap context);

        public static Application? InventorApplication
        {
            get => s_inventorApp;
            set => s_inventorApp = value;
        }

        public ButtonDefinition? ButtonDefinition { get; private set; }

        private void ButtonDefinition_OnExecute(NameValueMap context)
        {
            OnExecute(context);
        }
    }
}
