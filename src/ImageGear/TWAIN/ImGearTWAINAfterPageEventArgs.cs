namespace ImageGear.TWAIN
{
    using System;
    using global::ImageGear.Core;

    /// <summary>
    /// Provides data for the <see cref="ImGearTWAIN.AfterPage"/> event.
    /// </summary>
    public class ImGearTWAINAfterPageEventArgs : EventArgs
    {
        private readonly int pageNumber;
        private readonly int pendCount;
        private readonly ImGearPage page;
        private bool cancelScanning;

        internal ImGearTWAINAfterPageEventArgs(int pageNumber, int pendCount, ImGearPage page)
        {
            this.pageNumber = pageNumber;
            this.pendCount = pendCount;
            this.page = page;
        }

        /// <summary>
        /// Gets the current page number being acquired.
        /// </summary>
        public int PageNumber
        {
            get { return this.pageNumber; }
        }

        /// <summary>
        /// Gets the number of pages which remain to be scanned according to the information acquired
        /// from the source.
        /// </summary>
        public int PendCount
        {
            get { return this.pendCount; }
        }

        /// <summary>
        /// Provides access to the acquired page.
        /// </summary>
        public ImGearPage Page
        {
            get { return this.page; }
        }

        /// <summary>
        /// Gets or sets whether the scanning should be stopped.
        /// </summary>
        public bool CancelScanning
        {
            get { return this.cancelScanning; }
            set { this.cancelScanning = value; }
        }
    }
}
