// Stand-in for an extended PropertyGrid control library (namespace PropertyGridEx): only the members this
// program calls. The doc-comment labels and tool strip are plain objects the designer code can set up.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PropertyGridEx
{
    public class PropertyGridEx : PropertyGrid
    {
        private readonly Label docCommentDescription = new Label();
        private readonly Label docCommentTitle = new Label();
        private readonly ToolStrip toolStrip = new ToolStrip();
        private IServiceProvider serviceProvider;

        public Label DocCommentDescription
        {
            get { return docCommentDescription; }
        }

        public Label DocCommentTitle
        {
            get { return docCommentTitle; }
        }

        public Image DocCommentImage { get; set; }

        public bool ShowCustomProperties { get; set; }

        public ToolStrip ToolStrip
        {
            get { return toolStrip; }
        }

        public void SetServiceProvider(IServiceProvider provider)
        {
            serviceProvider = provider;
        }

        protected override object GetService(Type service)
        {
            object result = serviceProvider != null ? serviceProvider.GetService(service) : null;
            return result ?? base.GetService(service);
        }
    }
}
