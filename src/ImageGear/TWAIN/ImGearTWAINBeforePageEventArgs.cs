namespace ImageGear.TWAIN
{
    using System;

    /// <summary>
    /// Provides data for the <see cref="ImGearTWAIN.BeforePage"/> event.
    /// </summary>
    public class ImGearTWAINBeforePageEventArgs : EventArgs
    {
        private readonly int pageNumber;
        private bool cancelScanning;

        internal ImGearTWAINBeforePageEventArgs(int pageNumber)
        {
            this.pageNumber = pageNumber;
        }

        /// <summary>
        /// Gets the current page number being acquired.
        /// </summary>
        public int PageNumber
        {
            get { return this.pageNumber; }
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
