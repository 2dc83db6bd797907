using System.Printing;

namespace Main.Output.Starting
{
    /// <summary>
    /// Holds the queue full name and print ticket chosen for output.
    /// </summary>
    public class PrinterInfo
    {
        public string QueueFullName {get;}
        public PrintTicket Ticket {get;}

        public PrinterInfo(string queueFullName, PrintTicket ticket = null)
        {
            QueueFullName = queueFullName;
            Ticket = ticket;
        }
        
        /// <summary>
        /// If the named queue cannot be opened, this falls back to the default queue, or to null
        /// when useDefaultPrinter is false or the print system fails. The fallback ticket is
        /// always null.
        /// </summary>
        public (PrintQueue queue, PrintTicket ticket) GetQueueAndTicket(bool useDefaultPrinter)
        {
            if (!string.IsNullOrEmpty(QueueFullName))
            {
                try
                {
                    var queue = new PrintServer().GetPrintQueue(QueueFullName);
                    // A stored ticket wins. Otherwise the queue's user ticket is used.
                    var ticket = Ticket ?? queue.UserPrintTicket;
                    return (queue, ticket);
                }
                catch (PrintSystemException) {}
            }
            try
            {
                var q = useDefaultPrinter ? new LocalPrintServer().DefaultPrintQueue : null;
                return (q, null);
            }
            catch (PrintSystemException) {}
            return (null, null);
        }
    }
}
