/*
 * A Windows Forms test harness that runs one of three native provider operations (capture, enroll
 * or verify), chosen in a list box, and shows each outcome in a message box. The constructor
 * registers localCallback with the provider. During an operation the provider calls it; each call
 * records the state and message, pumps pending window messages, and lets doLocalCallback show,
 * relabel or close the shared FPDialog prompt. The integer returned from that callback tells the
 * provider whether the user closed the prompt while cancel detection was armed. Enroll keeps its
 * template handle in newEnrollTemplate, and Verify wraps that handle in an allocated input BIR, so
 * Verify compares against the last successful Enroll, or against 0 if none has succeeded.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace batest
{
    public partial class BioAPITestAppForm : Form
    {

        /// <summary>
        /// Compared with the callback's state, not its message. It shares the value 2 with
        /// TOUCH_FINGER_ON_SENSOR without clashing, because the two are tested against different
        /// fields.
        /// </summary>
        public const int MESSAGE_PROVIDED = 2;
        public const int SWIPE_FINGER_ON_SENSOR = 1;
        public const int TOUCH_FINGER_ON_SENSOR = 2;
        /// <summary>
        /// Also used as the callback's return value: doLocalCallback sets uiresp to 3 whenever it
        /// does not report a cancelled prompt.
        /// </summary>
        public const int REMOVE_PROMPT = 3;

        /// <summary>
        /// Message codes for the numbered prompts "1/4" to "4/4"; each one only changes the text of
        /// the prompt dialog's label.
        /// </summary>
        public const int FIRST_SWIPE = 4;
        public const int FIRST_TOUCH = 5;
        public const int SECOND_SWIPE = 6;
        public const int SECOND_TOUCH = 7;
        public const int THIRD_SWIPE = 8;
        public const int THIRD_TOUCH = 9;
        public const int FOURTH_SWIPE = 10;
        public const int FOURTH_TOUCH = 11;
        public const int SWIPE_AGAIN = 12;
        public const int TOUCH_AGAIN = 14;
        /// <summary>
        /// One prompt dialog shared across callbacks. Once it has been closed it is no longer
        /// Created, and the next prompt message replaces it with a new instance.
        /// </summary>
        public FPDialog dlg = new FPDialog();
        /// <summary>
        /// Value handed back to the provider from every callback. It is recomputed at the end of
        /// each doLocalCallback and starts at REMOVE_PROMPT (3).
        /// </summary>
        public int uiresp = REMOVE_PROMPT;
        /// <summary>
        /// Raw state and message from the latest callback, cast from uint; both stay -1 until the
        /// first callback arrives.
        /// </summary>
        public int lState = -1;
        public int lMsg = -1;
        /// <summary>
        /// Starts false: no prompt has been shown, so nothing can have been cancelled yet.
        /// </summary>
        public bool cancelled = false;
        public unsafe BioAPITestAppForm()
        {
            InitializeComponent();
            // Index 0 is "Capture", the first item the designer adds, so Run Test works without a
            // manual selection.
            TestNameLB.SelectedIndex = 0;
            // The delegate is kept in the form's callback field so the garbage collector sees a
            // live reference to it. The native side holds only a function pointer, which does not
            // keep the delegate alive.
            callback = new CallbackType(localCallback);
            // Registers with handle 0, the same handle every call in RunTestButton_Click passes.
            // Only the GUI callback argument is set; the other callback and both contexts are
            // null.
            BIOAPIDll.BSP_SetGUICallbacks(0, null, null, callback, null);
        }
        /// <summary>
        /// Interprets the state and message stored by localCallback and sets uiresp. The message is
        /// examined only when the state is MESSAGE_PROVIDED. Other states skip the switch and just
        /// re-run the cancel test with the current dialog and flag.
        /// </summary>
        unsafe public void doLocalCallback()
        {

            if (lState == MESSAGE_PROVIDED)
            {
                // Any prompt message re-arms cancel detection; only REMOVE_PROMPT clears it, and a
                // message with no case leaves it as it was.
                bool wasCancelled = cancelled;
                cancelled = true;
                switch (lMsg)
                {
                    case SWIPE_FINGER_ON_SENSOR:
                        // Closing a form shown with Show disposes it, so Created turns false and
                        // the old object cannot be shown again; a fresh dialog is made instead.
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Swipe Your Finger on the sensor");
                        dlg.Show();
                        // Refresh repaints at once. The provider call in RunTestButton_Click
                        // blocks this form's message loop until it returns, apart from the
                        // DoEvents in localCallback.
                        dlg.Refresh();
                        break;

                    case FIRST_SWIPE:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Swipe finger 1/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case FIRST_TOUCH:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Touch finger 1/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case SECOND_SWIPE:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Swipe finger 2/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case SECOND_TOUCH:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Touch finger 2/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case THIRD_SWIPE:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Swipe finger 3/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case THIRD_TOUCH:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Touch finger 3/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case FOURTH_SWIPE:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Swipe finger 4/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case FOURTH_TOUCH:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Touch finger 4/4");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case SWIPE_AGAIN:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Bad swipe. Swipe again");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case TOUCH_AGAIN:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Bad touch. Touch again");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case TOUCH_FINGER_ON_SENSOR:
                        if (!dlg.Created)
                        {
                            dlg = new FPDialog();
                        }
                        dlg.SetMessageLabel("Touch finger on the sensor");
                        dlg.Show();
                        dlg.Refresh();
                        break;

                    case REMOVE_PROMPT:
                        // Clearing cancelled here means that when the provider removes its own
                        // prompt, this is never reported as a user cancel.
                        dlg.Close();
                        cancelled = false;
                        break;

                    // Any code not listed restores the earlier flag, undoing the re-arm above.
                    default:
                        cancelled = wasCancelled;
                        break;
                }
            }
            // Example: a prompt message shows the dialog and sets cancelled, and the user then
            // clicks its Cancel button, which closes it. On the next callback, DoEvents processes
            // that click first. If this callback does not show the dialog again, cancelled is true
            // and Created is false, so 2 is returned. After REMOVE_PROMPT, cancelled is false, so
            // 3 is returned even though the dialog is gone.
            if (cancelled && (!dlg.Created))
            {
                uiresp = 2;
            }
            else
            {
                uiresp = REMOVE_PROMPT;
            }
        }
        /// <summary>
        /// Entry point the provider calls through CallbackType; context, response, progress and
        /// buffer are not read. DoEvents runs before doLocalCallback so that a queued click on the
        /// dialog's Cancel button closes the dialog before the cancel test runs.
        /// </summary>
        unsafe public int localCallback(void* context, uint state, uint response, uint msg, uint progress, UInt32* buffer)
        {
            lState = (int)state;
            lMsg = (int)msg;
            Application.DoEvents();
            doLocalCallback();
            return uiresp;
        }

        /// <summary>
        /// Closes the prompt first if it is showing, then the main form, which ends Application.Run
        /// in Program.Main.
        /// </summary>
        private void DoneButton_Click(object sender, EventArgs e)
        {
            if (dlg.Visible)
                dlg.Close();
            Close();
        }

        /// <summary>
        /// P/Invoke declarations for the provider library using cdecl. Results are ints that
        /// RunTestButton_Click treats as success when 0. The UInt32 pointers are either allocated
        /// and freed by the library or point at locals that receive outputs.
        /// </summary>
        unsafe public class BIOAPIDll
        {
            #region Bioapi calls
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_Enroll(uint baHandle, uint purpose, UInt32* storedTemplate, UInt32* newTemplate, UInt32* payLoad, uint timeout, UInt32* auditData);
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_Capture(uint baHandle, uint purpose, UInt32* newFeatureSet, uint timeout, UInt32* auditData);
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_Identify(uint baHandle, UInt32* FARRequested, UInt32* FRRRequested, UInt32* FARPrecedence, UInt32* population, uint binning, uint maxNumRes, UInt32* numRes, uint timeout, UInt32* auditData);
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_Verify(uint baHandle, UInt32* FARRequested, UInt32* FRRRequested, UInt32* FARPrecedence, UInt32* storedTemplate, UInt32* adaptedBIR, UInt32* result, UInt32* FARAchieved, UInt32* FRRAchieved, UInt32* payLoad, uint timeout, UInt32* auditData);
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static UInt32* AllocBioAPI_Input_BIR();
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int FreeBioAPI_Input_BIR(UInt32* bir);
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int SetBSPBir(UInt32* bir, UInt32* val, UInt32 val1);

            // SET GUI CALLBACKS
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_SetGUICallbacks(UInt32 handle, UInt32* sCallback, 
                void* sContext, CallbackType cb, void* gContext);


            // ENABLE EVENTS
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_EnableEvents(UInt32 handle, UInt32* events);

            // GET BIR FROM HANDLE
            [DllImport("brcmbsp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
            unsafe public extern static int BSP_GetBIRFromHandle(uint handle, uint objhandle, uint** bir);
            
            #endregion
        }
        /// <summary>
        /// Managed signature the provider calls back through; its int return is the value of
        /// uiresp.
        /// </summary>
        unsafe public delegate int CallbackType(void* context, uint state, uint response, uint msg, uint progress, UInt32* buffer);

        /// <summary>
        /// Runs the operation at the selected index: 0 Capture, 1 Enroll, 2 Verify, matching the
        /// order the designer adds the list items. Every call passes provider handle 0 and a
        /// timeout of 0. With nothing selected, SelectedIndex is -1 and no case runs.
        /// </summary>
        unsafe private void RunTestButton_Click(object sender, EventArgs e)
        {
            int selectedIndex = TestNameLB.SelectedIndex;
            UInt32 tstore, privateTemplate;

            UInt32* pBir;

            UInt32 FARReq = 214783;
            UInt32 FRRReq;
            UInt32 FARPrec;
            // Filled in by BSP_Verify through their addresses; only bresult is read afterwards.
            UInt32 bresult, fARA, fRRA;

            UInt32 retVal = 0;
            // A new operation starts with no prompt up, whatever ended the one before.
            cancelled = false;
            switch (selectedIndex)
            {
                case 0:
                    // Results are cast from int to UInt32. In the default unchecked context a
                    // negative return such as -1 shows in the message box as 4294967295.
                    retVal = (UInt32)BIOAPIDll.BSP_Capture(0, 0, &tstore, 0, null);

                    if (retVal == 0)
                    {
                        MessageBox.Show("BSP Capture succeeded. BSP Provider returned new template handle = " + tstore.ToString());
                        // Only after a successful capture is the template handle turned into a BIR
                        // pointer in pBir; this case makes no further use of it.
                        retVal = (UInt32)BIOAPIDll.BSP_GetBIRFromHandle(0, tstore, &pBir);
                        if (retVal == 0)
                        {
                            MessageBox.Show("BSP GetBIRFromHandle succeeded.");
                        }
                        else
                        {
                            MessageBox.Show("BSP GetBIRFromHandle failed. BSP Provider retruned " + retVal.ToString());
                        }

                    }
                    else
                    {
                        MessageBox.Show("BSP Capture failed. BSP Provider retruned " + retVal.ToString());
                    }

                    break;

                case 1:
                    retVal = (UInt32)BIOAPIDll.BSP_Enroll(0, 0, null, &tstore, null, 0, null);

                    if (retVal == 0)
                    {
                        MessageBox.Show("BSP Enroll succeeded. BSP Provider returned new template handle = " + tstore.ToString());
                        // Kept for the Verify case. It lasts between clicks because it is a form
                        // field, while tstore is a local.
                        newEnrollTemplate = tstore;
                        retVal = (UInt32)BIOAPIDll.BSP_GetBIRFromHandle(0, tstore, &pBir);
                        if (retVal == 0)
                        {
                            MessageBox.Show("BSP BSP_GetBIRFromHandle succeeded. BSP Provider returned new bir handle = " 
                                + (*pBir).ToString());
                            inputBIR = (uint)pBir;
                        }
                        else
                        {
                            MessageBox.Show("BSP BSP_GetBIRFromHandle failed. BSP Provider retruned " + retVal.ToString());
                        }
                    }
                    else
                    {
                        MessageBox.Show("BSP Enroll failed. BSP Provider retruned " + retVal.ToString());
                    }
                    break;

                case 2:
                    // verify against the template enrolled above
                     pBir = BIOAPIDll.AllocBioAPI_Input_BIR();
                    // Copied into a local so its address can be passed to SetBSPBir. If no Enroll
                    // has succeeded, newEnrollTemplate still holds its default of 0.
                    privateTemplate = newEnrollTemplate;
                     if (pBir == null)
                     {
                         MessageBox.Show("Bir memory allocation failed. ABorting verify operation.");
                         // Returning here skips FreeBioAPI_Input_BIR, because nothing was
                         // allocated to free.
                         return;
                     }
 
                     BIOAPIDll.SetBSPBir(pBir, &privateTemplate, 0);

                    retVal = (UInt32)BIOAPIDll.BSP_Verify(0, &FARReq, &FRRReq, &FARPrec, pBir, null,
                                                    &bresult, &fARA, &fRRA, null, 0, null);

                    if (retVal != 0)
                    {
                        MessageBox.Show("BSP Verify failed. BSP Provider retruned " + retVal.ToString());
                    }
                    else
                    {
                        // Only the value 1 counts as a match; any other value, including 0, is
                        // reported as a mismatch.
                        if (bresult == 1)
                        {
                            MessageBox.Show("BSP Verify Succeeded");
                        }
                        else
                        {
                            MessageBox.Show("BSP Verify: Fingerprint Mismatch");
                        }
                    }
                    // Reached on both the failure and the success path, so the BIR allocated above
                    // is always released once it exists.
                    BIOAPIDll.FreeBioAPI_Input_BIR(pBir);
                    break;
            }

        }
    }
}
