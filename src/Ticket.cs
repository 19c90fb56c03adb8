/*
 * Holds editable ticket settings, with defaults of /bon for Link and Post and an empty FilePath.
 * It also holds a BindingList of three type choices that controls can bind to.
 */
using System;
using System.ComponentModel;

namespace evleVex
{
    public class Ticket
    {
        private string link;
        private string post;
        private string type;
        private string ticketType = "Fisier"; 
        private string filePath;
        /// <summary>
        /// A BindingList raises change events, so bound controls refresh when
        /// LoadTicketTypeCollection refills it.
        /// </summary>
        private BindingList<string> ticketTypeCollection = new BindingList<string>();


        public Ticket()
        {
            ticketType = "Fisier";
            post = "/bon";
            link = "/bon";
            filePath = "";
            LoadTicketTypeCollection();
        }
        public string Link
        {
            get { return link; }
            set { link = value; }
        }
        public string Post
        {
            get { return post; }
            set { post = value; }
        }
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public string Type
        {
            // Backed by type, which the constructor leaves unset, so it reads null until assigned.
            get { return type; }
            set { type = value; }
        }
        public BindingList<string> TicketTypeCollection
        {
            get { return ticketTypeCollection; }
            set { ticketTypeCollection = value; }
        }

        public void LoadTicketTypeCollection()
        {
            // Clearing first keeps repeated calls from duplicating entries; if the setter has
            // swapped in another list, this fills that list instead.
            ticketTypeCollection.Clear();
            ticketTypeCollection.Add("Fisier");
            ticketTypeCollection.Add("DUDE-RS232");
            ticketTypeCollection.Add("DUDE-TCPIP");

        }

    }
}
