/*
 * Connects the engine's EFT interface to a card terminal reached through an EAManagementSwitch,
 * whose Dal sends one request string and awaits one response string per call. Purchase, refund and
 * void each check the request amount, turn a Valitor request object into text through its ToString
 * and send it. They then split the reply's key=value pairs into a dictionary, check the expected
 * message type and copy the fields and receipt text onto a TransactionResponse. Authorized
 * purchases and refunds are followed by a confirm message, and a failed confirmation turns the
 * result into Declined. Management messages fetch the last receipt or send the batch, whose totals
 * are parsed and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Valitor.Switch.ValitorRequest;
using MelveDex.Engine.Plugin.Valitor.Switch.ValitorResponse;

namespace MelveDex.Engine.Plugin.Valitor.Switch
{
    /// <summary>
    /// Holds no state beyond the management object, so each operation is one or two
    /// request/response round trips over its Dal.
    /// </summary>
    public abstract class EFTSwitch : IEFT, IPED
    {
        /// <summary>
        /// Management object for the peripheral which handles all the accessory communication.
        /// </summary>
        protected EAManagementSwitch eaManagement;

        public event EFTProgressUpdate ProgressUpdate;

        public EFTSwitch(IEAManagement eaManagement)
        {
            // Only an EAManagementSwitch is accepted because every call below goes through its
            // Dal. Any other IEAManagement, including null (the is test is false for null), is
            // logged and rejected with ERROR_INVALID_ARGUMENT.
            if (eaManagement is EAManagementSwitch)
            {
                this.eaManagement = (EAManagementSwitch)eaManagement;
            }
            else
            {
                Logger.Log(LoggingLevel.Critical, "Unknown EA management");
                throw new EAException(EAException.EAErrorCode.ERROR_INVALID_ARGUMENT, "Unknown EA management");
            }
        }

        #region IEFT
        /// <summary>
        /// Does the EFT have a journal screen
        /// </summary>
        /// <returns>False</returns>
        public bool HasJournalScreen
        {
            get
            {
                // Constant; nothing in this class asks the device for it.
                return false;
            }
        }

        /// <summary>
        /// Implementation of the purchase function.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            Logger.Log(LoggingLevel.Debug, "PurchaseAsync()");
            try
            {
                // Validation runs before anything is sent. A missing, zero, negative, too large or
                // fractional amount never reaches the device, and the ArgumentException catch
                // below reports it as ERROR_INVALID_TRANSACTION_DATA.
                VerifyRequestData(purchaseRequest);
                string rawRequest = ConstructRawPaymentRequest(purchaseRequest);
                // ProcessPaymentResponse throws unless the reply's MsgType is 0110, so a response
                // reaching the next line is a purchase reply, either approved or declined.
                var response = ProcessPaymentResponse(await eaManagement.Dal.ProcessTransactionAsync(rawRequest), purchaseRequest);

                if (response.AuthorizationStatus == AuthorizationStatus.Authorized)
                {
                    // An approval stands only once the device acknowledges the confirm message. If
                    // that acknowledgement fails, the purchase is reported as Declined but keeps
                    // ResultCode Success and its receipts.
                    var confirmStatus = await SendConfirmMessageAsync();
                    if (!confirmStatus)
                    {
                        Logger.Log(LoggingLevel.Warning, "Confirming failed so status is changed to Declined");
                        response.AuthorizationStatus = AuthorizationStatus.Declined;
                    }
                }

                Logger.Log(LoggingLevel.Info, "Payment response: " + response);
                // Each receipt is logged as its own ToString followed by its lines joined with
                // CRLF. Either receipt is null when the reply carried no receipt text of that
                // kind.
                if (response.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, response.CustomerReceipt + "\r\n" + string.Join("\r\n", response.CustomerReceipt.Lines));
                }
                if (response.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, response.MerchantReceipt + "\r\n" + string.Join("\r\n", response.MerchantReceipt.Lines));
                }
                return response;
            }
            catch (EngineException ex)
            {
                // EngineException and its subclasses pass through unchanged, so their error codes
                // survive; the two catches below translate everything else.
                Logger.Log(LoggingLevel.Critical, "Exception in purchase (" + ex.Message + ")");
                throw;
            }
            catch (ArgumentException ex)
            {
                // This catches the ArgumentOutOfRangeException thrown by validation and by the
                // currency-mismatch check in HandleErrorMessages, and reports it as invalid
                // transaction data.
                Logger.Log(LoggingLevel.Critical, "ArgumentException in purchase (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_INVALID_TRANSACTION_DATA, ex.Message, ex);
            }
            catch (Exception ex)
            {
                // Anything else, such as a NullReferenceException from a reply without MsgType,
                // becomes ERROR_UNKNOWN, with the original kept as the inner exception.
                Logger.Log(LoggingLevel.Critical, "Exception in purchase (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_UNKNOWN, ex.Message, ex);
            }
        }

        /// <summary>
        /// Implementation of the refund method
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            Logger.Log(LoggingLevel.Debug, "RefundAsync()");
            try
            {
                VerifyRequestData(refundRequest);
                // The refund request carries only type, amount and currency, with no reference to
                // an earlier purchase.
                var rawRequest = new ValitorRequest.BaseRequest
                {
                    MsgType = MessageType.Refund,
                    TransAmount = refundRequest.AmountBreakdown.TotalAmount,
                    TransactionCurrency = refundRequest.AmountBreakdown.CurrencyCode
                }.ToString();

                var response = await eaManagement.Dal.ProcessTransactionAsync(rawRequest);

                // Expects MsgType 0210; the approve, confirm and downgrade steps that follow
                // mirror PurchaseAsync.
                TransactionResponse refundResponse = ProcessRefundResponse(response, refundRequest);
                if (refundResponse.AuthorizationStatus == AuthorizationStatus.Authorized)
                {
                    var confirmStatus = await SendConfirmMessageAsync();
                    if (!confirmStatus)
                    {
                        refundResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    }
                }

                Logger.Log(LoggingLevel.Info, "Refund response: " + response);
                if (refundResponse.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, refundResponse.CustomerReceipt + "\r\n" + string.Join("\r\n", refundResponse.CustomerReceipt.Lines));
                }
                if (refundResponse.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, refundResponse.MerchantReceipt + "\r\n" + string.Join("\r\n", refundResponse.MerchantReceipt.Lines));
                }
                return refundResponse;
            }
            catch (EngineException ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in refund (" + ex.Message + ")");
                throw;
            }
            catch (ArgumentException ex)
            {
                Logger.Log(LoggingLevel.Critical, "ArgumentException in refund (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_INVALID_TRANSACTION_DATA, ex.Message, ex);
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in refund (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_UNKNOWN, ex.Message, ex);
            }
        }

        /// <summary>
        /// Implementation of the void method
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            Logger.Log(LoggingLevel.Debug, "VoidAsync()");
            try
            {
                VerifyRequestData(voidRequest);
                // The reversal names the transaction to undo by its device id and short card
                // number, along with the amount. EFTTransactionId is filled from the reply's MsgID
                // by purchase and refund.
                var rawRequest = new ReversalRequest
                {
                    MsgType = MessageType.Reversal,
                    TransAmount = voidRequest.AmountBreakdown.TotalAmount,
                    CardNumberShort = voidRequest.CardNumberShort,
                    MsgID = voidRequest.EFTTransactionId
                }.ToString();

                var response = await eaManagement.Dal.ProcessTransactionAsync(rawRequest);

                // Unlike purchase and refund, a void is not followed by a confirm message, and its
                // response sets no AuthorizationStatus.
                TransactionResponse transactionResponse = ProcessVoidResponse(response, voidRequest);

                Logger.Log(LoggingLevel.Info, "Payment response: " + response);
                if (transactionResponse.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, transactionResponse.CustomerReceipt + "\r\n" + string.Join("\r\n", transactionResponse.CustomerReceipt.Lines));
                }
                if (transactionResponse.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, transactionResponse.MerchantReceipt + "\r\n" + string.Join("\r\n", transactionResponse.MerchantReceipt.Lines));
                }
                return transactionResponse;
            }
            catch (EngineException ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in void(" + ex.Message + ")");
                throw;
            }
            catch (ArgumentException ex)
            {
                Logger.Log(LoggingLevel.Critical, "ArgumentException in refund (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_INVALID_TRANSACTION_DATA, ex.Message, ex);
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in void(" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_UNKNOWN, ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns receipt for last card transaction.
        /// </summary>
        /// <param name="EFTTransactionId">The EFT transaction id is not used.</param>
        /// <returns>The receipt for last transaction.</returns>
        public async Task<TransactionResponse> GetTransactionAsync(string EFTTransactionId = "")
        {
            Logger.Log(LoggingLevel.Debug, "GetTransactionAsync()");

            // The EFTTransactionId argument is ignored; the device is only asked for its last
            // receipt, whatever transaction that was.
            string rawRequest = new ReceiptRequest
            {
                MsgType = MessageType.Management,
                MsgCode = MessageCode.LastReceipt
            }.ToString();

            try
            {
                var response = await eaManagement.Dal.ProcessTransactionAsync(rawRequest);
                // The returned fields are parsed out of the receipt text rather than read from
                // top-level reply keys.
                return ProcessLastTransResponse(response);
            }
            catch (EngineException ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in get transaction(" + ex.Message + ")");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in get transaction(" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_UNKNOWN, ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the raw data for last card transaction.
        /// </summary>
        /// <returns>String with the last card transaction raw data.</returns>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            Logger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");

            string rawRequest = new ReceiptRequest
            {
                MsgType = MessageType.Management,
                MsgCode = MessageCode.LastReceipt
            }.ToString();

            try
            {
                // Sends the same LastReceipt request as GetTransactionAsync, but the reply string
                // is returned unparsed, with no MsgType check.
                return await eaManagement.Dal.ProcessTransactionAsync(rawRequest);
            }
            catch (EngineException ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in get transaction(" + ex.Message + ")");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in get transaction(" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_UNKNOWN, ex.Message, ex);
            }
        }

        /// <summary>
        /// This is called when the transaction should be cancelled.
        /// Cancelling from the POS is not supported, so this always fails.
        /// </summary>
        public async Task CancelAsync()
        {
            // The exception is thrown inside Task.Run and surfaces when the caller awaits. Every
            // call therefore fails with ERROR_NOT_ALLOWED, and nothing is sent to the device.
            await Task.Run(() =>
            {
                Logger.Log(LoggingLevel.Debug, "CancelAsync()");

                throw new EFTException(EFTException.EFTErrorCode.ERROR_NOT_ALLOWED, "Cancel from POS is not supported on Valitor PEDs");
            });
        }

        /// <summary>
        /// Sends already accumulated transactions into batch. Check PED screen to get batch info.
        /// </summary>
        /// <returns>Task to run batch send in.</returns>
        [Obsolete("Method will be depricated in version 2.0, use functions in IReport")]
        public async Task SendBatch()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.SendBatch");
            // The batch request is sent with PosPrint set to "1". ProcessBatchResponse parses and
            // logs the reply's totals, and nothing from them is returned to the caller.
            ValitorRequest.BatchRequest batchRequest = new ValitorRequest.BatchRequest()
            {
                MsgType = ValitorRequest.MessageType.Management,
                MsgCode = ValitorRequest.MessageCode.SendBatch,
                PosPrint = "1"
            };
            try
            {
                string rawRequest = batchRequest.ToString();

                var response = await eaManagement.Dal.ProcessTransactionAsync(rawRequest);

                ProcessBatchResponse(response);
            }
            catch (EngineException ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in send batch function(" + ex.Message + ")");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Critical, "Exception in send batch function(" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.ERROR_UNKNOWN, ex.Message, ex);
            }
        }

        public async Task<SessionResponse> StartSessionAsync(string clientReferenceId)
        {
            Logger.Log(LoggingLevel.Debug, "StartSessionAsync()");
            // No message is exchanged and clientReferenceId is not used; the session always
            // reports success.
            return await Task.Run(() =>
            {
                return SessionResponse.SUCESS;
            });
        }

        public async Task<SessionResponse> FinishSessionAsync()
        {
            Logger.Log(LoggingLevel.Debug, "FinishSessionAsync()");
            return await Task.Run(() =>
            {
                return SessionResponse.SUCESS;
            });
        }

        #endregion

        private void PublishProgressUpdate(string message)
        {
            if (ProgressUpdate != null)
            {
                ProgressUpdate(message);
            }
        }

        private async Task CheckConnection()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CheckConnection");
            if (await eaManagement.GetConnectionStatusAsync() != ConnectionStatus.CONNECTED)
            {
                await eaManagement.InitAsync();
                await Task.Delay(3000);
                if (await eaManagement.GetConnectionStatusAsync() != ConnectionStatus.CONNECTED)
                {
                    Logger.Log(LoggingLevel.Critical, "Failed to connect");
                    throw new EAException(EAException.EAErrorCode.ERROR_COULD_NOT_CONNECT, "Failed to connect");
                }
            }
        }

        /// <summary>
        /// Verifies that the data is correct for a request.
        /// </summary>
        /// <param name="request">The request that is to be sent to PED.</param>
        private void VerifyRequestData(Domain.EFT.BaseRequest request)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");
            // A missing breakdown is rejected before any amount check, so the member accesses
            // below cannot hit null.
            if (request.AmountBreakdown == null)
            {
                Logger.Log(LoggingLevel.Critical, "AmountBreakdown, needs to have a value");
                throw new ArgumentOutOfRangeException("AmountBreakdown", "AmountBreakdown", "Needs to have a value");
            }
            // Zero is rejected here explicitly because VerifyAmount lets zero through.
            if (request.AmountBreakdown.TotalAmount == 0)
            {
                Logger.Log(LoggingLevel.Critical, "TotalAmount, amount can't be equal to 0");
                throw new ArgumentOutOfRangeException("TotalAmount", "TotalAmount", "Amount can't be equal to 0");
            }
            VerifyAmount(request.AmountBreakdown.TotalAmount, "Total amount");
        }

        /// <summary>
        /// Verifies an amount
        /// </summary>
        /// <param name="amount">The amount to be verified</param>
        private void VerifyAmount(decimal amount, string paramName)
        {
            // Zero amounts are none.
            if (amount == 0)
            {
                // Zero passes with no further checks, so callers that forbid zero must test it
                // themselves, as VerifyRequestData does.
                return;
            }

            // Negative amounts are not valid
            if (amount < 0)
            {
                Logger.Log(LoggingLevel.Critical, "Amount can't be less than zero");
                throw new ArgumentOutOfRangeException(paramName, amount, "Amount can't be less than zero.");
            }

            // Max integer value
            int maxInt = int.MaxValue / 100;
            // int.MaxValue / 100 is integer division and gives 21474836. So 21474835 passes and
            // 21474836 is rejected, and any accepted amount times 100 still fits in an int
            // (21474835 × 100 = 2147483500).
            if (amount >= maxInt)
            {
                Logger.Log(LoggingLevel.Critical, "Amount has to be less than " + maxInt);
                throw new ArgumentOutOfRangeException(paramName, amount, "Amount has to be less than " + maxInt);
            }

            // No decimals: 
            // - First the decimal is split into the four ints these are made up of.
            // - Then the signing + decimal point locattion is taken from the 4 int and converted to a byte array.
            // - The decimal point location is then found in the third byte of the array. If it is 0 there are no decimals
            if (BitConverter.GetBytes(Decimal.GetBits(amount)[3])[2] > 0)
            {
                // The scale byte counts stored decimal places, not significant ones. 12.5m has
                // scale 1 and is rejected; 100.00m has scale 2 and is rejected too, while 100m has
                // scale 0 and passes.
                Logger.Log(LoggingLevel.Critical, "Valitor does not support decimals");
                throw new ArgumentOutOfRangeException(paramName, amount, "Valitor does not support decimals.");
            }
        }

        /// <summary>
        /// Processes a raw payment response
        /// </summary>
        /// <param name="rawResponse">The raw response that is to be processed.</param>
        /// <param name="purchaseRequest">The purchase request is needed to map the response to the right transaction</param>
        /// <returns>The transaction data out if succeeded and contains the transaction response and receipts.</returns>
        private TransactionResponse ProcessPaymentResponse(string rawResponse, PurchaseRequest purchaseRequest)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessPaymentResponse");
            Dictionary<string, string> response = Response2Dict(rawResponse);
            // A reply without MsgType yields null here and the Equals call throws, which
            // PurchaseAsync reports as ERROR_UNKNOWN. Any type other than 0110 goes to
            // HandleErrorMessages, which always throws.
            if (!GetDictionaryValue(response, "MsgType").Equals("0110"))
            {
                HandleErrorMessages(response, purchaseRequest);
            }
            TransactionResponse paymentResponse = DictToPaymentResponse(response);
            // TransactionId is copied from the request so the caller can match the result, while
            // EFTTransactionId keeps the device's MsgID.
            paymentResponse.TransactionId = purchaseRequest.TransactionId;
            return paymentResponse;
        }

        private TransactionResponse ProcessRefundResponse(string rawResponse, RefundRequest refundRequest)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessRefundResponse");
            Dictionary<string, string> response = Response2Dict(rawResponse);
            // Same flow as ProcessPaymentResponse, with 0210 as the expected type.
            if (!GetDictionaryValue(response, "MsgType").Equals("0210"))
            {
                HandleErrorMessages(response, refundRequest);
            }
            TransactionResponse refundResponse = DictToRefundResponse(response);
            refundResponse.TransactionId = refundRequest.TransactionId;
            return refundResponse;
        }

        private TransactionResponse ProcessVoidResponse(string rawResponse, VoidRequest voidRequest)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessVoidResponse");
            Dictionary<string, string> response = Response2Dict(rawResponse);

            string messageType = GetDictionaryValue(response, "MsgType");
            // Errors here skip HandleErrorMessages. A wrong currency on a void is therefore
            // reported as ERROR_DENIED with the ResponseCode text, not as invalid transaction
            // data.
            if (!messageType.Equals("0410"))
            {
                string responseCode = GetDictionaryValue(response, "ResponseCode");
                Logger.Log(LoggingLevel.Critical, string.Format("Error: expecting {0} but received {1}: Message={2}", "0410", messageType, responseCode));
                throw new EFTException(EFTException.EFTErrorCode.ERROR_DENIED, responseCode);
            }
            TransactionResponse voidResponse = DictToVoidResponse(response);
            voidResponse.TransactionId = voidRequest.TransactionId;
            return voidResponse;
        }

        private TransactionResponse ProcessLastTransResponse(string rawResponse)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessLastTransResponse");
            Dictionary<string, string> response = Response2Dict(rawResponse);

            string messageType = GetDictionaryValue(response, "MsgType");
            // Management replies use MsgType 0810; anything else is denied with the device's
            // ResponseCode as the message.
            if (!messageType.Equals("0810"))
            {
                string responseCode = GetDictionaryValue(response, "ResponseCode");
                Logger.Log(LoggingLevel.Critical, string.Format("Error: expecting {0} but received {1}: Message={2}", "0810", messageType, responseCode));
                throw new EFTException(EFTException.EFTErrorCode.ERROR_DENIED, responseCode);
            }

            string stringValue = GetDictionaryValue(response, "Receipt");
            // An absent or empty Receipt key yields an empty TransactionResponse rather than an
            // error.
            if (stringValue != null && stringValue.Length > 0)
            {
                // Both mandatory flags are false here, unlike the live transaction paths, which
                // ask ReceiptService.
                List<Receipt> receipts = GetReceipts(stringValue, TransactionType.UNDEFINED, false, false);
                TransactionResponse transResp = new TransactionResponse();
                if (receipts != null && receipts.Count > 0)
                {
                    // Header fields are parsed from the first receipt, which GetReceipts always
                    // types as Merchant. The transaction type comes from the MsgType found in that
                    // text, via GetTransactionType.
                    transResp = ParseReceiptForResponse(receipts.First());
                    foreach (Receipt receipt in receipts)
                    {
                        // With more than two receipt blocks, each later Customer block overwrites
                        // the one before, so the last is kept.
                        if (receipt.GetReceiptType().Equals(ReceiptType.Customer))
                        {
                            transResp.CustomerReceipt = receipt;
                        }
                        else
                        {
                            transResp.MerchantReceipt = receipt;
                        }
                    }
                }
                return transResp;
            }
            else
            {
                return new TransactionResponse();
            }
        }

        private void ProcessBatchResponse(string rawResponse)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessBatchResponse");
            Dictionary<string, string> response = Response2Dict(rawResponse);

            string messageType = GetDictionaryValue(response, "MsgType");
            if (!messageType.Equals("0810"))
            {
                string responseCode = GetDictionaryValue(response, "ResponseCode");
                Logger.Log(LoggingLevel.Critical, string.Format("Error: expecting {0} but received {1}: Message={2}", "0810", messageType, responseCode));
                throw new EFTException(EFTException.EFTErrorCode.ERROR_DENIED, responseCode);
            }

            // Without a TotalList key, only the raw reply is logged, in the else branch at the
            // end.
            string totalList = GetDictionaryValue(response, "TotalList");
            if (totalList != null)
            {
                ValitorResponse.Batch batchResp = new ValitorResponse.Batch();
                batchResp.CardList = new List<ValitorResponse.Batch.Card>();
                batchResp.SummaryList = new List<ValitorResponse.Batch.Summary>();

                // TotalList holds groups separated by "//", each made of "/"-separated tokens.
                // Empty tokens are dropped, so positions count only non-empty tokens.
                foreach (string part in totalList.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] cardSummary = part.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    // A group whose first token is samtals, ignoring case, holds overall totals;
                    // every other group holds one card type's totals.
                    if (cardSummary[0].ToLower().Equals("samtals"))
                    {
                        for (int i = 0; i < cardSummary.Length; i++)
                        {
                            // This extra increment, together with the post-increments below, makes
                            // the loop read entries four tokens apart starting at index 1. Each
                            // entry is transfer type, count and amount, followed by one token that
                            // is not read.
                            i++;
                            // A token equal to samtals inside the group is read as the transfer
                            // type, with the next two tokens as count and amount, and then ends
                            // the loop.
                            if (cardSummary[i].ToLower().Equals("samtals"))
                            {
                                batchResp.SummaryList.Add(new ValitorResponse.Batch.Summary()
                                {
                                    TransferType = cardSummary[i++],
                                    Count = Convert.ToInt32(cardSummary[i++]),
                                    TotalAmount = Convert.ToDecimal(cardSummary[i++]) / 100
                                });
                                break;
                            }
                            else if (Convert.ToInt32(cardSummary[i + 1]) > 0)
                            {
                                // Amounts arrive in minor units, so a token of 150000 becomes
                                // 1500.00. A count of zero takes the branch below, which records
                                // amount 0 without reading the amount token.
                                batchResp.SummaryList.Add(new ValitorResponse.Batch.Summary()
                                {
                                    TransferType = cardSummary[i++],
                                    Count = Convert.ToInt32(cardSummary[i++]),
                                    TotalAmount = Convert.ToDecimal(cardSummary[i]) / 100
                                });
                            }
                            else
                            {
                                batchResp.SummaryList.Add(new ValitorResponse.Batch.Summary()
                                {
                                    TransferType = cardSummary[i++],
                                    Count = Convert.ToInt32(cardSummary[i++]),
                                    TotalAmount = 0
                                });
                            }
                        }
                    }
                    else
                    {
                        // Card groups are positional: card type, transfer type, count, amount. A
                        // group of more than five tokens carries a second transfer type for the
                        // same card at positions 5 to 7, and position 4 is not read.
                        batchResp.CardList.Add(new ValitorResponse.Batch.Card()
                        {
                            CardType = cardSummary[0],
                            TransferType = cardSummary[1],
                            Count = Convert.ToInt32(cardSummary[2]),
                            TotalAmount = Convert.ToDecimal(cardSummary[3]) / 100
                        });

                        if (cardSummary.Length > 5)
                        {
                            batchResp.CardList.Add(new ValitorResponse.Batch.Card()
                            {
                                CardType = cardSummary[0],
                                TransferType = cardSummary[5],
                                Count = Convert.ToInt32(cardSummary[6]),
                                TotalAmount = Convert.ToDecimal(cardSummary[7]) / 100
                            });
                        }
                    }
                }

                // The parsed totals are only logged; the Batch object is not stored or returned.
                foreach (ValitorResponse.Batch.Card card in batchResp.CardList)
                {
                    Logger.Log(LoggingLevel.Information, card.ToString());
                }
                foreach (ValitorResponse.Batch.Summary summary in batchResp.SummaryList)
                {
                    Logger.Log(LoggingLevel.Information, summary.ToString());
                }
            }
            else
            {
                Logger.Log(LoggingLevel.Information, rawResponse);
            }
        }

        /// <summary>
        /// Splits the raw response into key/value pairs so
        /// they can be mapped to the response DTO
        /// </summary>
        /// <param name="rawResponse">The raw response in a "key=value&key=value..." format</param>
        /// <returns>Dictionary with all the key/value pairs</returns>
        private static Dictionary<string, string> Response2Dict(string rawResponse)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Splitting on & comes first, so a value containing & is cut at that point.
            string[] pairs = rawResponse.Split('&');
            foreach (string pair in pairs)
            {
                // The first empty or whitespace segment stops parsing. A trailing & is harmless,
                // but any pairs after a blank segment are dropped.
                if (string.IsNullOrWhiteSpace(pair))
                {
                    break;
                }
                string[] keyValue = pair.Split('=');
                try
                {
                    // Values may themselves contain =. With more than two pieces, the pieces after
                    // the key are rejoined with =, so Receipt=a=b gives key Receipt and value a=b.
                    if (keyValue.Length > 2)
                    {
                        string value = string.Empty;
                        foreach (string ss in keyValue)
                        {
                            if (!ss.Equals(keyValue[0]))
                            {
                                value += (value.Length > 0 ? "=" : string.Empty) + ss;
                            }
                        }
                        result.Add(keyValue[0], value);
                    }
                    else
                    {
                        // A segment without = has one piece, so keyValue[1] throws and the segment
                        // is logged and skipped. A repeated key makes Add throw as well, so the
                        // first occurrence wins.
                        result.Add(keyValue[0], keyValue[1]);
                    }
                }
                catch
                {
                    Logger.Log(LoggingLevel.Warning, "Could not get pair from \"" + pair + "\" to a dict");
                }
            }

            return result;
        }

        /// <summary>
        /// Converts a dictionary to a transaction response DTO
        /// </summary>
        /// <param name="response">The dictonary that holds the key/value pairs</param>
        /// <returns>The TransactionResponse DTO</returns>
        private TransactionResponse DictToPaymentResponse(Dictionary<string, string> response)
        {
            TransactionResponse paymentResponse = new TransactionResponse();
            // EFTTransactionId is the device's MsgID, which VoidAsync later sends back as MsgID to
            // name the transaction to reverse.
            paymentResponse.EFTTransactionId = GetDictionaryValue(response, "MsgID");

            // Only the exact string "1" means approved; a missing or any other Approved value
            // gives Declined. ResultCode is Success for both outcomes, so a decline shows only in
            // AuthorizationStatus.
            if (GetDictionaryValue(response, "Approved") == "1")
            {
                paymentResponse.AuthorizationStatus = AuthorizationStatus.Authorized;
            }
            else
            {
                paymentResponse.AuthorizationStatus = AuthorizationStatus.Declined;
            }

            paymentResponse.ResultCode = ResultCode.Success;
            paymentResponse.AmountBreakdown = CreateAmountBreakdown(response);
            paymentResponse.EftMessage = GetDictionaryValue(response, "ResponseText");
            paymentResponse.VerificationMethod = EFTVerificationMethod.Undefined;
            paymentResponse.TransactionType = TransactionType.PURCHASE;
            paymentResponse.MaskedCardNumber = GetDictionaryValue(response, "CardNumber");
            paymentResponse.TenderType = CardType.GetCardTenderType(GetDictionaryValue(response, "AuthAgt"));

            string receiptData = GetDictionaryValue(response, "Receipt");
            // The mandatory-print checks run after status, type and amounts are set on the
            // response, so ReceiptService sees the final values.
            List<Receipt> receipts = GetReceipts(
                        receiptData,
                        TransactionType.PURCHASE,
                        ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(paymentResponse),
                        ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(paymentResponse));
            // An empty receipt list leaves both CustomerReceipt and MerchantReceipt null.
            if (receipts != null)
            {
                foreach (Receipt receipt in receipts)
                {
                    if (receipt.GetReceiptType().Equals(ReceiptType.Customer))
                    {
                        paymentResponse.CustomerReceipt = receipt;
                    }
                    else
                    {
                        paymentResponse.MerchantReceipt = receipt;
                    }
                }
            }

            return paymentResponse;
        }

        private TransactionResponse DictToRefundResponse(Dictionary<string, string> response)
        {
            // Same mapping as DictToPaymentResponse, except that TransactionType is REFUND.
            TransactionResponse refundResponse = new TransactionResponse();
            refundResponse.EFTTransactionId = GetDictionaryValue(response, "MsgID");

            if (GetDictionaryValue(response, "Approved") == "1")
            {
                refundResponse.AuthorizationStatus = AuthorizationStatus.Authorized;
            }
            else
            {
                refundResponse.AuthorizationStatus = AuthorizationStatus.Declined;
            }

            refundResponse.ResultCode = ResultCode.Success;
            refundResponse.AmountBreakdown = CreateAmountBreakdown(response);
            refundResponse.EftMessage = GetDictionaryValue(response, "ResponseText");
            refundResponse.VerificationMethod = EFTVerificationMethod.Undefined;
            refundResponse.TransactionType = TransactionType.REFUND;
            refundResponse.MaskedCardNumber = GetDictionaryValue(response, "CardNumber");
            refundResponse.TenderType = CardType.GetCardTenderType(GetDictionaryValue(response, "AuthAgt"));

            string receiptData = GetDictionaryValue(response, "Receipt");
            List<Receipt> receipts = GetReceipts(receiptData,
                        TransactionType.REFUND,
                        ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(refundResponse),
                        ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(refundResponse));
            if (receipts != null)
            {
                foreach (Receipt receipt in receipts)
                {
                    if (receipt.GetReceiptType().Equals(ReceiptType.Customer))
                    {
                        refundResponse.CustomerReceipt = receipt;
                    }
                    else
                    {
                        refundResponse.MerchantReceipt = receipt;
                    }
                }
            }
            return refundResponse;
        }

        private TransactionResponse DictToVoidResponse(Dictionary<string, string> response)
        {
            // Unlike the payment and refund mappings, this sets no AuthorizationStatus,
            // VerificationMethod or MaskedCardNumber, so they keep their TransactionResponse
            // defaults.
            TransactionResponse voidResponse = new TransactionResponse();
            voidResponse.EFTTransactionId = GetDictionaryValue(response, "MsgID");
            voidResponse.AmountBreakdown = CreateAmountBreakdown(response);
            voidResponse.ResultCode = ResultCode.Success;
            voidResponse.TransactionType = TransactionType.VOID;
            voidResponse.EftMessage = GetDictionaryValue(response, "ResponseText");
            voidResponse.TenderType = CardType.GetCardTenderType(GetDictionaryValue(response, "AuthAgt"));

            string receiptData = GetDictionaryValue(response, "Receipt");
            List<Receipt> receipts = GetReceipts(
                        receiptData,
                        TransactionType.VOID,
                        ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(voidResponse),
                        ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(voidResponse));
            if (receipts != null)
            {
                foreach (Receipt receipt in receipts)
                {
                    if (receipt.GetReceiptType().Equals(ReceiptType.Customer))
                    {
                        voidResponse.CustomerReceipt = receipt;
                    }
                    else
                    {
                        voidResponse.MerchantReceipt = receipt;
                    }
                }
            }

            return voidResponse;
        }

        /// <summary>
        /// Handles error messages returned from PED by throwing appropriate exceptions
        /// </summary>
        /// <param name="response">Response from PED</param>
        /// <param name="request">Request that was made to PED</param>
        private void HandleErrorMessages(Dictionary<string, string> response, Domain.EFT.BaseRequest request)
        {
            // Always throws; it is reached only after the MsgType check failed. A reply without
            // ResponseCode gives null here, and the Equals call below then throws a
            // NullReferenceException, reported as ERROR_UNKNOWN.
            string responseCode = GetDictionaryValue(response, "ResponseCode");
            // A currency mismatch is recognized only by this exact ResponseCode text. It is raised
            // as ArgumentOutOfRangeException, which PurchaseAsync and RefundAsync turn into
            // ERROR_INVALID_TRANSACTION_DATA.
            if (responseCode.Equals("Wrong currency code"))
            {
                Logger.Log(LoggingLevel.Critical, "Currency code mismatch");
                throw new ArgumentOutOfRangeException("Currency code", request.AmountBreakdown.CurrencyCode, "Currency code mismatch");
            }

            string messageType = GetDictionaryValue(response, "MsgType");
            Logger.Log(LoggingLevel.Critical, string.Format("Error: expecting {0} but received {1}: Message={2}", "0110", messageType, responseCode));
            throw new EFTException(EFTException.EFTErrorCode.ERROR_DENIED, responseCode);
        }

        /// <summary>
        /// Creates the receipt objects. Also splits the lines and removes PED specific bold specifiers
        /// </summary>
        /// <param name="receiptData">The receipt data from the response</param>
        /// <returns>The customer and merchant receipt</returns>
        private List<Receipt> GetReceipts(string receiptData, TransactionType transactionType, bool customerMandatory, bool merchantMandatory)
        {
            Logger.Log(LoggingLevel.Information, "GetReceipt: Transactiontype=" + transactionType.ToString());
            List<Receipt> receipts = new List<Receipt>();

            // Null or empty receipt text yields an empty list, never null.
            if (string.IsNullOrEmpty(receiptData))
            {
                return receipts;
            }

            // Receipts are separated by the [X][X] marker; empty pieces are dropped, so a leading
            // marker does not create an empty receipt.
            string[] splittedReceipts = receiptData.Split(new[] { "[X][X]" }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            foreach (string receipt in splittedReceipts)
            {
                List<ReceiptLine> lines = new List<ReceiptLine>();
                // CRLF, CR or LF each end a line, and empty lines are kept, so blank lines in the
                // receipt survive.
                string[] receiptLines = receipt.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (string line in receiptLines)
                {
                    // Any two bracketed single word characters, such as [B][B], are removed
                    // wherever they occur in the line.
                    Regex r = new Regex(@"\[\w\]\[\w\]");
                    lines.Add(new ReceiptLine { Line = r.Replace(line, "") });
                }

                // Position alone decides the type: the first block becomes the merchant copy and
                // every later block a customer copy, each with the mandatory flag passed in.
                if (i == 0)
                {
                    Receipt merchReceipt = new Receipt(ReceiptType.Merchant, merchantMandatory);
                    merchReceipt.Lines.AddRange(lines);
                    receipts.Add(merchReceipt);
                }
                else
                {
                    Receipt custReceipt = new Receipt(ReceiptType.Customer, customerMandatory);
                    custReceipt.Lines.AddRange(lines);
                    receipts.Add(custReceipt);
                }

                i++;
            }

            return receipts;
        }

        private async Task<bool> SendConfirmMessageAsync()
        {
            // Called by PurchaseAsync and RefundAsync right after an approved reply, before they
            // return.
            string rawRequest = new EndRequest
            {
                MsgType = MessageType.Management,
                MsgCode = MessageCode.ConfirmTransaction
            }.ToString();

            Dictionary<string, string> response = Response2Dict(await eaManagement.Dal.ProcessTransactionAsync(rawRequest));
            // All three must match: a management reply (0810), code 700 and Approved "1". Any
            // other reply, including one missing a key, counts as not confirmed, while exceptions
            // from the Dal reach the caller's catches.
            if (GetDictionaryValue(response, "MsgType") == "0810" &&
                GetDictionaryValue(response, "MsgCode") == "700" &&
                GetDictionaryValue(response, "Approved") == "1")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private AmountBreakdown CreateAmountBreakdown(Dictionary<string, string> resposneDict)
        {
            AmountBreakdown amounts = new AmountBreakdown();
            string stringValue = string.Empty;
            // TransAmount is in minor units, so "1500" becomes 15.00. A value that fails to parse
            // leaves TryParse's 0, so the total is 0.
            if (GetDictionaryValue(resposneDict, "TransAmount", out stringValue))
            {
                decimal valueAmount;
                decimal.TryParse(stringValue, out valueAmount);
                amounts.TotalAmount = valueAmount / 100;
            }
            // A missing TransCurrency leaves CurrencyCode at its AmountBreakdown default.
            if (GetDictionaryValue(resposneDict, "TransCurrency", out stringValue))
            {
                amounts.CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(stringValue);
            }

            return amounts;
        }

        private string ConstructRawPaymentRequest(PurchaseRequest purchaseRequest)
        {
            // By this point VerifyRequestData has limited the amount to a positive whole number
            // below 21474836.
            return new ValitorRequest.BaseRequest
            {
                MsgType = MessageType.Purchase,
                TransAmount = purchaseRequest.AmountBreakdown.TotalAmount,
                TransactionCurrency = purchaseRequest.AmountBreakdown.CurrencyCode,
            }.ToString();
        }

        private bool GetDictionaryValue(Dictionary<string, string> data, string key, out string stringValue)
        {
            // The empty-string assignment is replaced by TryGetValue, which sets null when the key
            // is absent; the return value tells whether the key was present.
            stringValue = string.Empty;
            return data.TryGetValue(key, out stringValue);
        }

        private string GetDictionaryValue(Dictionary<string, string> data, string key)
        {
            // Returns null, not an empty string, for an absent key, so callers that call Equals on
            // the result throw when the key is missing.
            string stringValue = string.Empty;
            data.TryGetValue(key, out stringValue);
            return stringValue;
        }

        /// <summary>
        /// Parses receipt data for fields.
        /// </summary>
        /// <param name="receipt">The receipt object.</param>
        /// <returns>The parsed receipt as transaction response.</returns>
        private TransactionResponse ParseReceiptForResponse(Receipt receipt)
        {
            // The lookups use the same key names as a live reply, so CreateAmountBreakdown applies
            // unchanged. Keys missing from the parsed data leave fields null, zero or at their
            // defaults.
            Dictionary<string, string> data = ReceiptParser.Parse(receipt);
            TransactionResponse response = new TransactionResponse()
            {
                EFTTransactionId = GetDictionaryValue(data, "MsgID"),
                AmountBreakdown = CreateAmountBreakdown(data),
                ResultCode = ResultCode.Success,
                TransactionType = GetTransactionType(GetDictionaryValue(data, "MsgType")),
                MaskedCardNumber = GetDictionaryValue(data, "CardNumber"),
                EftMessage = GetDictionaryValue(data, "ResponseText")
            };

            return response;
        }

        /// <summary>
        /// Returns transaction type base on message type received from valitor.
        /// </summary>
        /// <param name="valitorMessageType">Valitor message type.</param>
        /// <returns>Transaction type.</returns>
        private TransactionType GetTransactionType(string valitorMessageType)
        {
            // Maps the reply types checked elsewhere in this class: 0110 to purchase, 0210 to
            // refund and 0410 to void. Null, empty or any other type, including 0810, gives
            // UNDEFINED.
            if (!string.IsNullOrEmpty(valitorMessageType))
            {
                switch (valitorMessageType)
                {
                    case "0110":
                        return TransactionType.PURCHASE;
                    case "0210":
                        return TransactionType.REFUND;
                    case "0410":
                        return TransactionType.VOID;
                }
            }
            return TransactionType.UNDEFINED;
        }

    }
}
