namespace Qualeto.Question.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Qualeto.Question.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        internal static string ADD_ITEM
        {
            get
            {
                return ResourceManager.GetString("ADD_ITEM", resourceCulture);
            }
        }

        internal static string ADD_QUESTION
        {
            get
            {
                return ResourceManager.GetString("ADD_QUESTION", resourceCulture);
            }
        }

        internal static string CANCEL_BUTTON
        {
            get
            {
                return ResourceManager.GetString("CANCEL_BUTTON", resourceCulture);
            }
        }

        internal static string CONFIGURE_QUESTION
        {
            get
            {
                return ResourceManager.GetString("CONFIGURE_QUESTION", resourceCulture);
            }
        }

        internal static string CONNECTOR_QUESTION
        {
            get
            {
                return ResourceManager.GetString("CONNECTOR_QUESTION", resourceCulture);
            }
        }

        internal static string DEFAULT_VALUE_CAPTION
        {
            get
            {
                return ResourceManager.GetString("DEFAULT_VALUE_CAPTION", resourceCulture);
            }
        }

        internal static string DELETE_QUESTION
        {
            get
            {
                return ResourceManager.GetString("DELETE_QUESTION", resourceCulture);
            }
        }

        internal static string DELETE_SELECTED_QUESTION
        {
            get
            {
                return ResourceManager.GetString("DELETE_SELECTED_QUESTION", resourceCulture);
            }
        }

        internal static string DUPLICATED_TAGNAME
        {
            get
            {
                return ResourceManager.GetString("DUPLICATED_TAGNAME", resourceCulture);
            }
        }

        internal static string EMPTY_PICKLIST_ALERT
        {
            get
            {
                return ResourceManager.GetString("EMPTY_PICKLIST_ALERT", resourceCulture);
            }
        }

        internal static string EMPTY_QUESTION_ALERT
        {
            get
            {
                return ResourceManager.GetString("EMPTY_QUESTION_ALERT", resourceCulture);
            }
        }

        internal static string EMPTY_TAGNAME_ALERT
        {
            get
            {
                return ResourceManager.GetString("EMPTY_TAGNAME_ALERT", resourceCulture);
            }
        }

        internal static string FOUND_EMPTY_TAGNAME
        {
            get
            {
                return ResourceManager.GetString("FOUND_EMPTY_TAGNAME", resourceCulture);
            }
        }

        internal static string MAXIMUM_SIZE
        {
            get
            {
                return ResourceManager.GetString("MAXIMUM_SIZE", resourceCulture);
            }
        }

        internal static string MINIMUM_SIZE
        {
            get
            {
                return ResourceManager.GetString("MINIMUM_SIZE", resourceCulture);
            }
        }

        internal static string MOVE_DOWN
        {
            get
            {
                return ResourceManager.GetString("MOVE_DOWN", resourceCulture);
            }
        }

        internal static string MOVE_UP
        {
            get
            {
                return ResourceManager.GetString("MOVE_UP", resourceCulture);
            }
        }

        internal static string NO_BUTTON
        {
            get
            {
                return ResourceManager.GetString("NO_BUTTON", resourceCulture);
            }
        }

        internal static string PICKLIST_CAPTION
        {
            get
            {
                return ResourceManager.GetString("PICKLIST_CAPTION", resourceCulture);
            }
        }

        internal static string PICKLIST_ITEMS
        {
            get
            {
                return ResourceManager.GetString("PICKLIST_ITEMS", resourceCulture);
            }
        }

        internal static string QT_BROWSE
        {
            get
            {
                return ResourceManager.GetString("QT_BROWSE", resourceCulture);
            }
        }

        internal static string QT_SELECTED
        {
            get
            {
                return ResourceManager.GetString("QT_SELECTED", resourceCulture);
            }
        }

        internal static string QT_TYPED
        {
            get
            {
                return ResourceManager.GetString("QT_TYPED", resourceCulture);
            }
        }

        internal static string QT_TYPED_SELECTED
        {
            get
            {
                return ResourceManager.GetString("QT_TYPED_SELECTED", resourceCulture);
            }
        }

        internal static string QUESTION_CAPTION
        {
            get
            {
                return ResourceManager.GetString("QUESTION_CAPTION", resourceCulture);
            }
        }

        internal static string QUESTION_SETTINGS_TITLE
        {
            get
            {
                return ResourceManager.GetString("QUESTION_SETTINGS_TITLE", resourceCulture);
            }
        }

        internal static string QUESTION_TYPE
        {
            get
            {
                return ResourceManager.GetString("QUESTION_TYPE", resourceCulture);
            }
        }

        internal static string REGULAR_EXPRESSION_CAPTION
        {
            get
            {
                return ResourceManager.GetString("REGULAR_EXPRESSION_CAPTION", resourceCulture);
            }
        }

        internal static string REMOVE_ITEM
        {
            get
            {
                return ResourceManager.GetString("REMOVE_ITEM", resourceCulture);
            }
        }

        internal static string REQUIRED_CAPTION
        {
            get
            {
                return ResourceManager.GetString("REQUIRED_CAPTION", resourceCulture);
            }
        }

        internal static string SAMPLE_CAPTION
        {
            get
            {
                return ResourceManager.GetString("SAMPLE_CAPTION", resourceCulture);
            }
        }

        internal static string SAVE_BUTTON
        {
            get
            {
                return ResourceManager.GetString("SAVE_BUTTON", resourceCulture);
            }
        }

        internal static string TAG_NAME_CAPTION
        {
            get
            {
                return ResourceManager.GetString("TAG_NAME_CAPTION", resourceCulture);
            }
        }

        internal static string TOOLTIP_CAPTION
        {
            get
            {
                return ResourceManager.GetString("TOOLTIP_CAPTION", resourceCulture);
            }
        }

        internal static string YES_BUTTON
        {
            get
            {
                return ResourceManager.GetString("YES_BUTTON", resourceCulture);
            }
        }
    }
}
