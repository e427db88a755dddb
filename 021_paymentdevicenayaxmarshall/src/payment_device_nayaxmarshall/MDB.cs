/*
 * Drives a cashless payment reader by building MDB command frames, sending them through a
 * MarshallProtocol instance, and tracking the reader's state from the answers that instance raises
 * as events. Public methods check the current state, so calls follow an order. DemarreSession
 * enables the reader from Disabled. A BEGIN_SESSION answer records the credit and moves to
 * SessionIdle. EffectueVente sends a vend request and moves to Vend, the approval or denial is
 * reported through OnVendResult, and ValideVente closes the vend. TermineSession ends the session
 * and disables the reader. Every state change goes through SetCurrentState, which signals the
 * event that WaitState blocks on. Amounts cross the boundary through ValueToPrice and
 * PriceToValue, using the scale factor and decimal places from NayaxMarshallParam.
 */
using System;
using System.Threading;

using Elvotor.Util;

namespace payment_device_nayaxmarshall
{
    /// <summary>
    /// Needs its MarshallProtocol through marshallProto before any command can be sent; until then
    /// SendCommand fails, and the state stays Inactive, the zero value of eCurrentState.
    /// </summary>
    class MDB
    {
        public delegate void MediaInsertedHandler(bool inserted);
        public delegate void VendResultHandler(bool result);

        private const string ModuleName = "MDB";

        /// <summary>
        /// Set by marshallProto, null before that, and set back to null by Dispose.
        /// </summary>
        private MarshallProtocol mMarshall;

        // Commande MDB
        private enum eMDBCommand
        {
            Reset = 0x10, // Reset
            Setup = 0x11, // Setup
            Poll = 0x12, // Poll
            Vend = 0x13, // Vend
            Reader = 0x14  // Reader
        };

        // Réponses MDB
        private enum eMDBReponse
        {
            JUST_RESET        = 0x00,
            BEGIN_SESSION     = 0x03,
            SESSION_CANCEL    = 0x04,
            VEND_APPROVED     = 0x05,
            VEND_DENIED       = 0x06,
            END_SESSION       = 0x07,
            CANCELLED         = 0x08,
            PERIPHERAL_ID     = 0x09,
            MALFUNCTION_ERROR = 0x0A,
            OUT_OF_SEQUENCE   = 0x0B,

            REVALUE_APPROVED  = 0x0D,
            REVALUE_DENIED    = 0x0E,
            REVALUE_LIMIT_AMOUNT = 0x0F
        };

        // Sous-commande vend
        private enum eVendSubCommand
        {
            VendRequest     = 0x00,
            VendCancel      = 0x01,
            VendSuccess     = 0x02,
            VendFailure     = 0x03,
            VendSessionComplete = 0x04,
            VendCashSale        = 0x05,
            VendNegativeVendRequest = 0x06
        };

        /// <summary>
        /// Reader state as this class tracks it; Inactive is the first value, so a new instance
        /// starts there. Only SetCurrentState changes it.
        /// </summary>
        public enum eCurrentState
        {
            Inactive, // Le lecteur n'est pas actif
            Disabled,
            Enabled,
            SessionIdle,
            Vend,
            Revalue,
            NegativeVend
        }

        public enum eVendState
        {
            None,                   // pas de vente en cours
            VendInProgress,         // une vente autorisée, le device attend une confirmation d'achat
            WaitingProductDelivery, // vente effectuée, on attend que le produit soit délivré
            
        }

        /// <summary>
        /// Written only through SetCurrentState, so every change also signals mStateChangeEvent.
        /// </summary>
        private eCurrentState mCurrentState;

        /// <summary>
        /// While a BEGIN_SESSION answer is parsed it holds the raw reader value for a moment, then
        /// the converted price; Credit returns it.
        /// </summary>
        private uint mCurrentAmount;
        /// <summary>
        /// Auto-reset: one Set releases one WaitOne, and a Set with no waiter stays pending until
        /// the next wait, which is why WaitState re-checks the state in a loop.
        /// </summary>
        private AutoResetEvent mStateChangeEvent;

        private NayaxMarshallParam m_MDBParam;

        private eVendState m_VendState;

        /// <summary>
        /// The parameters are kept for the amount conversions; the event starts unsignalled.
        /// </summary>
        public MDB(NayaxMarshallParam mdbParam)
        {
            m_MDBParam = mdbParam;
            mStateChangeEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Releases the wait event and the protocol and nulls both fields, so a second call, such
        /// as the one from the finalizer, does nothing.
        /// </summary>
        public void Dispose()
        {
            if (mStateChangeEvent != null)
            {
                mStateChangeEvent.Dispose();
                mStateChangeEvent = null;
            }

            if (mMarshall != null)
            {
                mMarshall.Dispose();
                mMarshall = null;
            }
        }

        /// <summary>
        /// Finalizer falls back to Dispose when the owner never called it.
        /// </summary>
        ~MDB()
        {
            Dispose();
        }

        public eCurrentState CurrentState
        {
            get
            {
                return mCurrentState;
            }
        }

        public eVendState VendState
        {
            get
            {
                return m_VendState;
            }
        }

        /// <summary>
        /// Write-only; attaching a protocol subscribes this instance to its MDB answers and
        /// connection changes, which drive the whole state machine.
        /// </summary>
        public MarshallProtocol marshallProto
        {
            set
            {
                mMarshall = value;
                if (mMarshall != null)
                {
                    mMarshall.OnMdbAnswerReceived += mMarshall_OnMdbAnswerReceived;
                    mMarshall.OnNayaxConnected += mMarshall_OnNayaxConnected;
                }
            }
        }

        public event MediaInsertedHandler OnMediaInserted;
        public event VendResultHandler OnVendResult;

        /// <summary>
        /// Allowed only from Disabled, which a JUST_RESET answer or a successful connection notice
        /// sets; returns the result of sending Reader enable, which moves the state to Enabled.
        /// </summary>
        public bool DemarreSession()
        {
            if(mCurrentState != eCurrentState.Disabled)
            {
                Elvotor.Util.LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "DemarreSession impossible, etat=" + mCurrentState.ToString());
                return false;
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DemarreSession");
            return Reader(true);
        }

        /// <summary>
        /// Sends Reader disable in every case. Only when a session is open does it first ask the
        /// reader to complete it and wait up to 15 seconds for the END_SESSION answer that sets
        /// Enabled; a failed wait is logged and the disable is still sent.
        /// </summary>
        public bool TermineSession()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TermineSession");
            if(mCurrentState == eCurrentState.SessionIdle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TermineSession: ejecte le media, attend le retrait");
                Vend(eVendSubCommand.VendSessionComplete);
                // attend le retour a l'état Enabled avant de desactiver le lecteur (qui sinon supprime le media)
                if (!WaitState(eCurrentState.Enabled, 15000))
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TermineSession, attente état Enabled échouée");
                }
            }
            return Reader(false);
        }

        /// <summary>
        /// Credit in price units from the last BEGIN_SESSION; neither END_SESSION nor Reset clears
        /// it.
        /// </summary>
        public uint Credit
        {
            get
            {
                return mCurrentAmount;
            }
        }

        /// <summary>
        /// Accepted from SessionIdle or Enabled. The price is converted to reader value units and
        /// sent as a vend request with item number 0xFFFF, and the (UInt16) cast keeps only the low
        /// 16 bits of the converted value. A successful send moves the state to Vend; approval or
        /// denial arrives later through OnVendResult.
        /// </summary>
        public bool EffectueVente(uint Montant)
        {
            if (mCurrentState != eCurrentState.SessionIdle && mCurrentState != eCurrentState.Enabled)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "EffectueVente impossible, etat=" + mCurrentState.ToString());
                return false;
            }

            uint value = PriceToValue(Montant);

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "EffectueVente montant=" + Montant.ToString() + " requested value=" + value.ToString());

            // Vend : vend request
            return Vend(eVendSubCommand.VendRequest, (UInt16)value, 0xFFFF);
        }

        /// <summary>
        /// Only valid in Vend. It sends the cancel subcommand and leaves the state as it is,
        /// because a CANCELLED answer reaches only the default branch of the answer handler.
        /// </summary>
        public bool VendCancel()
        {
            if (mCurrentState != eCurrentState.Vend)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "VendCancel() ERROR, expected VEND state, we are " + mCurrentState.ToString());
                return false;
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "VendCancel() NOTICE");
            return Vend(eVendSubCommand.VendCancel);
        }

        /// <summary>
        /// Only valid in Vend, normally after VEND_APPROVED. True sends vend success with item
        /// 0xFFFF, and false sends vend failure. A successful send sets SessionIdle at once, which
        /// also releases a caller blocked in AttendFinVente.
        /// </summary>
        public bool ValideVente(bool valide)
        {
            if (mCurrentState != eCurrentState.Vend)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ValideVente impossible, etat=" + mCurrentState.ToString());
                return false;
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ValideVente etat=" + valide.ToString());

            bool status;

            if (valide)
            {
                status = Vend(eVendSubCommand.VendSuccess, 0xFFFF);
            }
            else
            {
                status = Vend(eVendSubCommand.VendFailure);
            }
            // on retourne directement en état idle sans attendre l'ack du module (qui demande de l'argent et passe en état idle)
            if (status)
            {
                SetCurrentState(eCurrentState.SessionIdle);
            }
            return status;
        }

        /// <summary>
        /// Blocks until SessionIdle, which ValideVente or a VEND_DENIED answer sets. Returns false
        /// at once outside Vend, or when no state change comes within the timeout.
        /// </summary>
        public bool AttendFinVente(uint TimeoutMs)
        {
            if (mCurrentState != eCurrentState.Vend)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "AttendFinVente etat = " + mCurrentState.ToString());
                return false;
            }
            return WaitState(eCurrentState.SessionIdle, TimeoutMs);
        }

        // Envoi commande MDB Reset
        // Pour remettre tous les parametres par defauts du lecteur
        // Il reste desactive
        private bool Reset()
        {
            // si vente en cours, on la fini sur un fail
            if(mCurrentState == eCurrentState.Vend)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "Reset: vente en cours, notifie KO");
                NotifyVendResult(false);
            }

            // Local state is cleared before the command is sent, so it holds even if the send
            // fails.
            SetCurrentState(eCurrentState.Inactive);
            m_VendState = eVendState.None;

            byte[] lMdbCommand = new byte[1];
            lMdbCommand[0] = (byte)eMDBCommand.Reset;
            
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Reset");
            // si le module renvoi 'just reset', le callback OnReceived met à jour l'état
            bool status = SendCommand(lMdbCommand);
            // si on est en idle au moment du reset, on génère un faux message 'just reset'
            if(mMarshall.CurrentState == MarshallProtocol.eCurrentState.IDLE)
            {
                // A new one-byte array holds 0, so the handler takes its JUST_RESET branch and
                // leaves the state at Disabled.
                byte[] mdbAnswer = new byte[1];
                // 0x00 = JUST_RESET
                mMarshall_OnMdbAnswerReceived(mdbAnswer);
            }
            // Returns only the send result; the state change comes from the real or simulated
            // JUST_RESET answer.
            return status;
        }

        // Envoi commande MDB Setup pour valider config du terminal de paiement
        // 0H: indique une telemetrie avec aucune erreur.
        // 0H: indique que la configuration est valide
        // 00H: indique que le montant maximal qui peut être granté.
        // 02H: 2 décimales sur les montants
        //
        private bool SetupConfig()
        {
            byte[] lMdbCommand = new byte[6];
            lMdbCommand[0] = (byte)eMDBCommand.Setup;
            lMdbCommand[1] = (byte)0x00;
            lMdbCommand[2] = (byte)0x02; // 2 décimales sur les montants
            lMdbCommand[3] = (byte)0x00;
            lMdbCommand[4] = (byte)0x00;
            lMdbCommand[5] = (byte)0x00;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Setup Config");
            return SendCommand(lMdbCommand);
        }

        // Envoi commande MDB Setup pour valider prix aux termes du terminal de paiement
        //
        // Les prix sont codés sur 2 octets, lowbyte puis highbyte
        //  55H 04H therefore means that $5.61 is due
        //
        private bool SetupPrices()
        {
            // Setup subcommand 0x01 followed by two 16-bit fields, low byte first: 0xFFFF, then
            // 0x0000.
            byte[] lMdbCommand = new byte[6];
            lMdbCommand[0] = (byte)eMDBCommand.Setup;
            lMdbCommand[1] = (byte)0x01;
            lMdbCommand[2] = (byte)0xFF;
            lMdbCommand[3] = (byte)0xFF;
            lMdbCommand[4] = (byte)0x00;
            lMdbCommand[5] = (byte)0x00;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Setup Prices");
            return SendCommand(lMdbCommand);
        }

        // Envoi commande MDB Poll
        // Utilisé pour sonder le terminal, en fait c'est la réponse qui est importante
        // voir mMarshall_OnMdbAnswerReceived
        private bool Poll()
        {
            byte[] lMdbCommand = new byte[1];
            lMdbCommand[0] = (byte)eMDBCommand.Poll;

            return SendCommand(lMdbCommand);
        }

        //
        // Envoi commande MDB Vend
        // sous-commande indiquée dans le parametre
        //
        private bool Vend(eVendSubCommand subCmd)
        {
            // Two-byte frame with no data, used for cancel, failure and session complete; it never
            // changes the state itself.
            byte[] lMdbCommand = new byte[2];
            lMdbCommand[0] = (byte)eMDBCommand.Vend;
            lMdbCommand[1] = (byte)subCmd;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Vend " + subCmd.ToString());

            return SendCommand(lMdbCommand);
        }

        //
        // Envoi commande MDB Vend
        // sous-commande indiquée dans le parametre
        // param transmis après la sous-commande (cf doc spec MDB pour info)
        //
        private bool Vend(eVendSubCommand subCmd, UInt16 param)
        {
            // The parameter is sent low byte first, so 300 (0x012C) becomes 2C 01 and 0xFFFF
            // becomes FF FF. As in the three-argument form, a successful vend request also enters
            // Vend.
            byte[] lMdbCommand = new byte[4];
            lMdbCommand[0] = (byte)eMDBCommand.Vend;
            lMdbCommand[1] = (byte)subCmd;
            lMdbCommand[2] = (byte)(param & 0xFF);
            lMdbCommand[3] = (byte)((param >> 8)& 0xFF);

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Vend " + subCmd.ToString() + " param=" + param.ToString());

            bool status = SendCommand(lMdbCommand);

            if (status && subCmd == eVendSubCommand.VendRequest)
            {
                m_VendState = eVendState.VendInProgress;
                SetCurrentState(eCurrentState.Vend);
            }

            return status;
        }

        //
        // Envoi commande MDB Vend
        // sous-commande indiquée dans le parametre
        // paramètres transmis après la sous-commande (cf doc spec MDB pour info)
        //
        private bool Vend(eVendSubCommand subCmd, UInt16 amount, UInt16 itemNumber)
        {
            // Amount, then item number, each low byte first: amount 1500 (0x05DC) with item 0xFFFF
            // gives the frame 13 00 DC 05 FF FF.
            byte[] lMdbCommand = new byte[6];
            lMdbCommand[0] = (byte)eMDBCommand.Vend;
            lMdbCommand[1] = (byte)subCmd;
            lMdbCommand[2] = (byte)(amount & 0xFF);
            lMdbCommand[3] = (byte)((amount >> 8) & 0xFF);
            lMdbCommand[4] = (byte)(itemNumber & 0xFF);
            lMdbCommand[5] = (byte)((itemNumber >> 8) & 0xFF);

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Vend " + subCmd.ToString() + " amount=" + amount.ToString() + " itemNumber=" + itemNumber.ToString());

            bool status = SendCommand(lMdbCommand);

            // Enters Vend as soon as the send succeeds, without waiting for the reader, so the
            // VEND_APPROVED and VEND_DENIED handlers find the state they expect.
            if (status && subCmd == eVendSubCommand.VendRequest)
            {
                m_VendState = eVendState.VendInProgress;
                SetCurrentState(eCurrentState.Vend);
            }

            return status;
        }

        //
        // Envoi commande MDB Reader
        // Passe module en mode actif / inactif suivant parametre
        //
        private bool Reader(bool enable)
        {
            byte[] lMdbCommand = new byte[2];
            lMdbCommand[0] = (byte)eMDBCommand.Reader;
            if (enable)
            {
                // Reader Enable
                lMdbCommand[1] = 0x1;
            }
            else
            {
                // Reader Disable
                lMdbCommand[1] = 0x0;
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Reader " + enable.ToString());

            bool status = SendCommand(lMdbCommand);
            // The state follows the send result only. Enable leads to Enabled, where BEGIN_SESSION
            // is accepted; disable leads to Disabled.
            if (status)
            {
                if (enable)
                {
                    SetCurrentState(eCurrentState.Enabled);
                }
                else
                {
                    SetCurrentState(eCurrentState.Disabled);
                }
            }

            return status;
        }

        // Fonction d'emission de trame MDB
        // Au niveau applicatif, la fonction marshallEmitData retourne que le mdbCommand a été transmis correctement
        private bool SendCommand(byte[] mdbCommand)
        {
            // Each check runs only while status is still true, so a null protocol stops before its
            // state is read. Sending is refused unless the protocol reports IDLE.
            bool status = true;

            if (status && mMarshall == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,"SendCommand() ERROR mMarshall is NULL");
                status = false;
            }

            if (status && mMarshall.CurrentState != MarshallProtocol.eCurrentState.IDLE)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendCommand() ERROR mMarshall.CurrentState is " + mMarshall.CurrentState.ToString() + " expected IDLE");
                status = false;
            }

            if (status && mdbCommand == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,"SendCommand() ERROR mMarshall is NULL");
                status = false;
            }

            if (status)
            {
                status = mMarshall.SendMDBCommand(mdbCommand);
            }

            if (status)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendCommand() DEBUG successfully sent MDB command: " + ByteArrayToString(mdbCommand));
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendCommand() ERROR failed to send MDB command: " + ByteArrayToString(mdbCommand));
            }

            return status;
        }

        /// <summary>
        /// Signals the event on every call, even when the state is unchanged, so a waiter always
        /// wakes and re-checks.
        /// </summary>
        private void SetCurrentState(eCurrentState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetCurrentState ancien=" + mCurrentState.ToString() + " nouveau=" + newState.ToString() );
            mCurrentState = newState;
            if (mStateChangeEvent != null)
            {
                mStateChangeEvent.Set();
            }
        }

        /// <summary>
        /// Returns true at once if the state already matches. The timeout applies to each wait for
        /// a signal, not to the whole loop, so each change to some other state starts a new full
        /// wait.
        /// </summary>
        private bool WaitState(eCurrentState newState, uint TimeoutMs)
        {
            while(mCurrentState != newState)
            {
                if(!mStateChangeEvent.WaitOne((int)TimeoutMs))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A restored connection puts the reader in Disabled so DemarreSession can proceed. A lost
        /// connection puts it in Inactive, where DemarreSession and the vend methods are refused.
        /// </summary>
        private void mMarshall_OnNayaxConnected( bool status )
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OnNayaxConnected " + status.ToString());
            if ( status )
            {
            	// lorsque la connexion redevient possible, on passe en disable
                SetCurrentState(eCurrentState.Disabled);
            }
            else
            {
                SetCurrentState(eCurrentState.Inactive);
            }
        }

        // Callback executé a chaque reponse MDB
        // Gestion de la machine d'etat du module
        private void mMarshall_OnMdbAnswerReceived(byte[] mdbAnswer)
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "Recu réponse MDB: " + ByteArrayToString(mdbAnswer));
            // Only the first byte chooses the branch. Codes without a case here, such as
            // PERIPHERAL_ID, CANCELLED, MALFUNCTION_ERROR or the revalue answers, are only logged
            // by the default branch.
            eMDBReponse answer = (eMDBReponse)mdbAnswer[0];

            switch (answer)
            {
                // Just Reset Rx
                case eMDBReponse.JUST_RESET:
                {
                    // Passing through Inactive before Disabled signals the wait event twice and
                    // logs both steps; Disabled is the state DemarreSession requires.
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "JUST_RESET reçu");

                    // Etat inactif
                    SetCurrentState(eCurrentState.Inactive);

                    // Update state Disable
                    SetCurrentState(eCurrentState.Disabled);
                    break;
                }

                case eMDBReponse.BEGIN_SESSION:
                {
                    // A session is accepted only after Reader enable; in any other state the
                    // reader is reset instead.
                    if(mCurrentState != eCurrentState.Enabled)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "BEGIN_SESSION recu mais état != enabled, reset");
                        Reset();
                        break;
                    }

                    // Bytes 1 and 2 hold the credit, low byte first. The answer 03 F4 01 gives
                    // 0x01F4 = 500, which stays 500 after ValueToPrice with scale 1 and 2
                    // decimals.
                    mCurrentAmount = (((uint)mdbAnswer[2])<<8) + (uint)mdbAnswer[1];
                    uint montant = ValueToPrice(mCurrentAmount);

                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "BEGIN_SESSION reçu value=" + mCurrentAmount.ToString() + " credit=" + montant.ToString());

                    // From here the field holds the price, which is what Credit returns.
                    mCurrentAmount = montant;

                    // Update state IDLE
                    SetCurrentState(eCurrentState.SessionIdle);

                    // Raised after SessionIdle is set, so a handler that calls EffectueVente
                    // passes its state check.
                    NotifyMediaInserted(true);
                    break;
                }

                case eMDBReponse.VEND_APPROVED:
                {
                    // An approval outside Vend is refused with a vend failure before the reset.
                    if (mCurrentState != eCurrentState.Vend)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "VEND_APPROVED recu mais état != vend, reset");
                        Vend(eVendSubCommand.VendFailure);
                        Reset();
                        break;
                    }

                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "VEND_APPROVED recu");
                    // The state stays Vend, so the caller must still finish with ValideVente or
                    // VendCancel.
                    m_VendState = eVendState.WaitingProductDelivery;
                    NotifyVendResult(true);
                    break;
                }

                case eMDBReponse.VEND_DENIED:
                {
                    if (mCurrentState != eCurrentState.Vend)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "VEND_DENIED recu mais état != vend, reset");
                        Reset();
                        break;
                    }

                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "VEND_DENIED recu");
                    // A denial ends the vend without ValideVente. SessionIdle is set before
                    // OnVendResult(false), so handlers see the session still open.
                    SetCurrentState(eCurrentState.SessionIdle);
                    m_VendState = eVendState.None;
                    NotifyVendResult(false);
                    break;
                }

                case eMDBReponse.SESSION_CANCEL:
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SESSION_CANCEL reçu");
                    if (mCurrentState != eCurrentState.SessionIdle)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SESSION_CANCEL recu mais état != session idle, reset");
                        Reset();
                        break;
                    }
                    
                    // Si le ticket est pris avant le timeout "card honor"
                    //  (clic sur bouton en fin de session ou encaissement cb), alors le module
                    //  nous demande de le rejeter
                    Vend(eVendSubCommand.VendSessionComplete);
                    break;
                }

                case eMDBReponse.END_SESSION:
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "END_SESSION reçu");
                    
                    if (mCurrentState != eCurrentState.SessionIdle)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "END_SESSION recu mais état != session idle, reset");
                        Reset();
                        break;
                    }

                    // Back to Enabled, which TermineSession waits for before disabling the reader,
                    // and where a new BEGIN_SESSION is accepted.
                    SetCurrentState(eCurrentState.Enabled);

                    NotifyMediaInserted(false);
                    break;
                }

                // attention à ne pas générer de message d'erreur dans notre implémentation de la norme
                case eMDBReponse.OUT_OF_SEQUENCE:
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "OUT_OF_SEQUENCE reçu, reset le module!");
                    Reset();
                    break;
                }

                default:
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ERREUR OnMdbAnswerReceived code inconnu:" + mdbAnswer[0].ToString("X"));
                    break;
                }
            }
        }

        /// <summary>
        /// Invoked synchronously, so subscribers run inside the answer handler or the calling
        /// method; with no subscriber nothing happens.
        /// </summary>
        void NotifyMediaInserted(bool inserted)
        {
            if (OnMediaInserted != null)
            {
                OnMediaInserted(inserted);
            }
        }

        void NotifyVendResult( bool result )
        {
            if (OnVendResult != null)
            {
                OnVendResult(result);
            }
        }

        /// <summary>
        /// Hex bytes without padding, each followed by a space: { 0x13, 0x05 } gives 13 5 with a
        /// trailing space.
        /// </summary>
        String ByteArrayToString(byte[] array)
        {
            String result = "";

            for (int i = 0; i < array.Length; i++)
            {
                result += array[i].ToString("X") + " ";
            }

            return result;
        }

        /// <summary>
        /// Converts a reader value to a price with two implied decimals: value × ScaleFactor × 100
        /// / 10^DecimalPlaces, with integer division. With scale 5 and 0 decimals, 3 becomes 1500;
        /// with scale 1 and 2 decimals the value is unchanged.
        /// </summary>
        private uint ValueToPrice(uint value)
        {
            uint price = 0;

            try
            {
                price = value * (uint)m_MDBParam.ScaleFactor;
                price *= 100;
                price /= (uint)System.Math.Pow(10, m_MDBParam.DecimalPlaces);
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,"ValueToPrice() failed with exception " + e.Message + " value=" + value.ToString() + " scaleFactor=" + m_MDBParam.ScaleFactor .ToString() + " decimalPlaces=" + m_MDBParam.DecimalPlaces.ToString());
                price = 0;
            }

            return price;

        }

        /// <summary>
        /// Inverse of ValueToPrice, with the divisions done last: 1500 with scale 5 and 0 decimals
        /// gives 1500 × 1 / 100 / 5 = 3. Truncation rounds down, so 1499 gives 2. A ScaleFactor of
        /// 0 throws DivideByZeroException, which is caught and yields 0.
        /// </summary>
        private uint PriceToValue(uint price)
        {
            uint value = 0;

            try
            {
                value = price * (uint)System.Math.Pow(10, m_MDBParam.DecimalPlaces);
                value /= 100;
                value /= m_MDBParam.ScaleFactor;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "PriceToValue() failed with exception " + e.Message + " price=" + price.ToString() + " scaleFactor=" + m_MDBParam.ScaleFactor .ToString() + " decimalPlaces=" + m_MDBParam.DecimalPlaces.ToString());
                value = 0;
            }

            return value;

        }
    }
}
