/*
 * Runs a request behind a non-modal progress window and reports one outcome string through
 * ReturnCall. Start shows an frmProgress and launches the BackgroundWorker. Whichever comes first,
 * the worker's completion handler or the window's Canceled event, closes the window and raises
 * ReturnCall. The workStatus flag makes sure the event fires at most once per instance. Failures
 * are reported as text starting with "failed:", the same convention the service calls use.
 */
using CASH.Classes;
using CASH.Views;
using System;
using System.ComponentModel;

namespace API.Utility
{
    public class BGW
    {
        public delegate void WorkerCompletedRequest(string resp);
        /// <summary>
        /// Raised without a null check, so a handler must be attached before Start or raising it
        /// throws.
        /// </summary>
        public event WorkerCompletedRequest ReturnCall;

        public string Message { get; set; }

        public string xmldata { get; set; }
        /// <summary>
        /// Outcome passed to ReturnCall; on success it keeps whatever value the caller set, since
        /// the worker never assigns it.
        /// </summary>
        public string resp { get; set; }
        public string RequestType { get; set; }

        frmProgress _pro;
        BackgroundWorker m_oWorker;

        /// <summary>
        /// Becomes false once ReturnCall has fired and is never reset, so a second Start on the
        /// same instance never reports again.
        /// </summary>
        private bool workStatus = true;

        public BGW()
        {
            m_oWorker = new BackgroundWorker();
            m_oWorker.DoWork += new DoWorkEventHandler(m_oWorker_DoWork);
            m_oWorker.ProgressChanged += new ProgressChangedEventHandler(m_oWorker_ProgressChanged);
            m_oWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_oWorker_RunWorkerCompleted);
            m_oWorker.WorkerReportsProgress = true;
            m_oWorker.WorkerSupportsCancellation = true;
        }

        public void Start()
        {
            // A second Start while the worker is still running is ignored, so no second window
            // opens.
            if (!m_oWorker.IsBusy)
            {
                _pro = new frmProgress();
                _pro.Message = Message;
                _pro.Canceled += btnCancel_Click;
                _pro.Show();
                m_oWorker.RunWorkerAsync();
            }
        }

        private void m_oWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
        }

        private void m_oWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A report of 40 shows "In progress, please wait... 40%" and moves the bar to 40.
            _pro.Message = "In progress, please wait... " + e.ProgressPercentage.ToString() + "%";
            _pro.ProgressValue = e.ProgressPercentage;
        }

        private void m_oWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                resp = "failed:Request Canceled!";
            }
            else if (e.Error != null)
            {
                resp = "failed:" + e.Error.Message;
            }
            _pro.Close();
            // Cancel may already have raised ReturnCall; this guard stops the completion from
            // raising it a second time.
            if (workStatus)
            {
                workStatus = false;
                ReturnCall(resp);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (m_oWorker.WorkerSupportsCancellation)
            {
                m_oWorker.CancelAsync();
                _pro.Close();
            }
            if (workStatus)
            {
                resp = "failed:Request Canceled!";
                workStatus = false;
                ReturnCall(resp);
            }
        }
    }
}
