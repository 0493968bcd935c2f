/*
 * Holds one operation's title, description and parameter list as plain get/set properties with no
 * change notification.
 */
using System.Collections.Generic;
using welsaLix.Tools.Parameters;
using System.ComponentModel;


namespace welsaLix.ViewModels
{
    public class SingleOperation
    {
        private string title;
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        private string description;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// The list starts empty, so callers can add parameters without creating it first.
        /// </summary>
        private List<BFParameter> parameters = new List<BFParameter>();
        public List<BFParameter> Parameters
        {
            get
            {
                return parameters;
            }
            set
            {
                parameters = value;
            }
        }
    }
}
