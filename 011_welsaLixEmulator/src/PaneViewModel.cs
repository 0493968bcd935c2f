/*
 * Base view model for panes, holding a title, content id and icon. Title and ContentId are stored
 * through SetValue keyed by their ColumnName entries.
 */
using welsaLix.Common;
using welsaLix.Emulator.Properties;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;
using System.Windows;

namespace welsaLix.Emulator
{
	internal abstract class PaneViewModel : ViewModelBase
	{
	    private string title;

	    private string contentId;

	    private System.Windows.Media.ImageSource iconSource;

	    public System.Windows.Media.ImageSource IconSource
	    {
	        get
	        {
	            return this.iconSource;
	        }
	        // Only derived classes and this assembly can set the icon. The field is assigned
	        // directly, without going through SetValue.
	        protected internal set
	        {
	            this.iconSource = value;
	        }
	    }

	    public string Title
	    {
	        get
	        {
	            return this.title;
	        }
	        set
	        {
	            SetValue<string>(ColumnName.Title, ref this.title, value, false);
	        }
	    }

	    public string ContentId
	    {
	        get
	        {
	            return this.contentId;
	        }
	        set
	        {
	            SetValue<string>(ColumnName.ContentId, ref this.contentId, value, false);
	        }
	    }

	    protected PaneViewModel()
	    {
	    }
	}
}
