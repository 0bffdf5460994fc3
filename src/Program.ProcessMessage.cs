/*
 * Handles one queued chat message by routing on its Source. Campaign messages go into the outbox
 * and are recorded in ListPsnRbt, with one extra record for each attachment. BotpressCloud
 * payloads are parsed, and each reply type is turned into a text or image send to the contact. Any
 * other source is recorded once, then sent as body text followed by its image attachments.
 * Attachment JSON is resolved to file URLs before routing, and the step counter lets the single
 * catch log how far processing got, so no exception leaves the method.
 */
using System;
using System.Collections.Generic;
using Serilog;
using System.Threading.Tasks;
using ChatManagerShared;
using Newtonsoft.Json;
using System.IO;
using System.Linq;

namespace GalbeNex
{
    public partial class Program
    {
        public static async Task 
        ProcessMessage(RabbitMsg msg)
        {
            // Progress marker reported by the catch; a failure anywhere in the Botpress branch is
            // logged as step 7.
            int step = 0;
			try
			{
				step = 3;
				var data = msg.Data;
				var campaignResult = msg.Detail;
				var contact = msg.Contact;

				step = 4;
				// Single-element lists match the list-based parameters of Outbox.AddMessage, which
				// is used only in the Campaign branch.
				var messages = new List<string> { campaignResult.Body };
				var idn = new List<IdNama> { new IdNama(msg.ToId, msg.ToName) };
				var files = new List<ObsalinFile>();
				step = 5;
                            var captions = new List<string>();
                if (!string.IsNullOrEmpty(data.Attachment))
                {
                    step = 6;
                    // Attachment holds a JSON array of UploadFile; each entry's Filename is
                    // appended to the configured base URL plus "file/", so base "B/" and "a.png"
                    // give "B/file/a.png".
                    var _atts = JsonConvert.DeserializeObject<UploadFile[]>(data.Attachment);


					foreach (var att in _atts)
					{
						files.Add(new ObsalinFile
						{
						       Filename = ChatM.Cfg.BaseUrl + "file/" + att.Filename,
						       Caption = ""
						});

						// One fixed marker is added per attachment, so the captions count equals
						// the files count and drives how many extra records are written.
						captions.Add("[-|<=blibli=>|-]");
					}
                }

				step = 7;
				if (msg.Source == "Campaign")
				{
					Outbox.AddMessage(idn, messages, files, false, data.Id, campaignResult.Id, campaignResult.ProcessBy);
                    // IdAgent falls back to "0" when Note is null; dariCRM is false here because
                    // Source is "Campaign".
                    ListPsnRbt.Add(new ListRabbit()
                    {
                        IdTo= msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                        IdPesan = data.Id,
                        Pesan = campaignResult.Body,
                        dariCRM = msg.Source == "OutboxCRM"
                    });

                        // Each attachment adds a record identical to the body record except that
                        // Pesan carries the marker.
                        if (captions.Count() > 0)
                        {
                            foreach (var caption in captions)
                            {
                                ListPsnRbt.Add(new ListRabbit()
                                {
                                    IdTo = msg.ToId,
                                    IdFrom = msg.Detail.ProcessBy.ToString(),
                                    IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                                    IdPesan = data.Id,
                                    Pesan = caption,
                                    dariCRM = msg.Source == "OutboxCRM"
                                });
                            }
                        }
                }
				else if (msg.Source=="BotpressCloud")
                {
					// The data Body holds the webhook JSON; a null result or a null payload means
					// nothing is sent.
					var botpay = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(msg.Data.Body);
					if (botpay != null)
					{
						if (botpay.payload != null)
						{
							// If no account matches, account is null and the first BotName access
							// throws, which the catch logs.
							var account = ChatM.Accounts.Where(x => x.Id == contact.AccountId).FirstOrDefault();
							// The reply target is rebuilt from the fifth and sixth dash-separated
							// parts of the phone, so "a-b-c-d-e-f" becomes "e-f"; fewer than six
							// parts throws.
							msg.ToId = contact.Phone.Split('-')[4] + "-" + contact.Phone.Split('-')[5];

							switch (botpay.type)
							{
								case "image":
									if (botpay.payload.imageUrl != null)
                                    {
										string imgURL = botpay.payload.imageUrl.ToString();
										// Only URLs with an image extension are sent as images;
										// any other URL is sent as text prefixed with the bot
										// name.
										if (IsImage(Path.GetExtension(imgURL)))
										{
											await SendMessageImage(imgURL, msg.ToId, msg.ToName, data.Id, 0, 0, campaignResult.Note, msg.Data.Name);
										}
										else
										{
											await SendMessageText($"{account.BotName}: Image \n" + botpay.payload.imageUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
										}
									}
									break;
								case "audio":
									if (botpay.payload.audioUrl != null)
									{
										await SendMessageText($"{account.BotName}: Audio \n" + botpay.payload.audioUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
									}
									break;
								case "video":
									if (botpay.payload.videoUrl != null)
                                    {
										await SendMessageText($"{account.BotName}: Video \n" + botpay.payload.videoUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
									}
									break;
								case "file":
									// A title is required here, although only the URL is sent.
									if (botpay.payload.fileUrl != null && botpay.payload.title != null)
                                    {
										await SendMessageText($"{account.BotName}: File \n" + botpay.payload.fileUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
									}
									break;

								case "carousel":
									if (botpay.payload.items != null)
									{
										string carouselMsg = "";
										string carouselMsgs = "";
										foreach (var carousel in botpay.payload.items)
										{
											carouselMsgs = "- " + carousel.title.ToString() + "\n" + carousel.subtitle.ToString() + "\n" + carousel.imageUrl.ToString() + "\n" + "";
											// Entries are joined with newlines and no leading
											// separator, so items A and B give "- A\nsubA\nurlA\n-
											// B\nsubB\nurlB".
											carouselMsg += carouselMsg == "" ? carouselMsgs : "\n" + carouselMsgs;
										}

										if (carouselMsg != "")
										{
											await SendMessageText($"{account.BotName}: \n" + $"{carouselMsg}", msg.ToId, IdAlias: msg.Data.Name);
										}
									}

									break;

								case "card":
									if (botpay.payload.imageUrl != null)
									{
										string imageURL = botpay.payload.imageUrl.ToString();
										if (IsImage(Path.GetExtension(imageURL)))
										{
											await SendMessageImage(imageURL, msg.ToId, msg.ToName, data.Id, 0, 0, campaignResult.Note, msg.Data.Name);
										}
										else
										{
											await SendMessageText($"{account.BotName}: Image \n" + botpay.payload.imageUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
										}
									}

									break;

								case "location":
									if (botpay.payload.address != null && botpay.payload.latitude != null && botpay.payload.longitude != null)
                                    {
										// Builds a map link from latitude and longitude at zoom
										// 20; the address is required but not included in the
										// text.
										string location = $"https://maps.google.com/maps?q={botpay.payload.latitude.ToString()},{botpay.payload.longitude.ToString()}&z=20";

										await SendMessageText($"{account.BotName}: " + $"{location}", msg.ToId, IdAlias: msg.Data.Name);
									}
									break;

								case "choice":
									if (botpay.payload.options != null)
                                    {
										string choicemessages = "";
										string messagespay = "";

										foreach (var item in botpay.payload.options)
										{
											// Each option becomes a label line followed by an
											// indented value line, so options X/1 and Y/2 give "-
											// X\n    ketik \"1\"\n- Y\n    ketik \"2\"".
											messagespay = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
											choicemessages += choicemessages == "" ? messagespay : "\n" + messagespay;
										}

										if (choicemessages != "")
										{
											await SendMessageText($"{account.BotName}: " + botpay.payload.text.ToString() + "\n" + choicemessages, msg.ToId, IdAlias: msg.Data.Name);
                                        }

									}

									break;
								case "dropdown":
									if (botpay.payload.options != null)
									{
										string messagedropdown = "";
										string messagespaysdropdown = "";

										foreach (var item in botpay.payload.options)
										{
											messagespaysdropdown = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
											messagedropdown += messagedropdown == "" ? messagespaysdropdown : "\n" + messagespaysdropdown;
										}

										if (messagedropdown != "")
										{
											await SendMessageText($"{account.BotName}: " + botpay.payload.text.ToString() + "\n" + messagedropdown, msg.ToId, IdAlias: msg.Data.Name);

										}

									}


									break;

								case "text":
									if (botpay.payload.text != null)
									{
										await SendMessageText($"{account.BotName}: " + botpay.payload.text.ToString(), msg.ToId, IdAlias: msg.Data.Name);
									}
									break;

								default:
									// Unrecognised types are logged as a warning and nothing is
									// sent.
									Log.Warning($"ProcessMessage -> BotpressCloud -> {botpay.type} not found in case");
									break;

							}
						}

					}

                }
				else
				{
                    // When Body is empty, Pesan takes the first attachment marker, or null if
                    // there are no attachments.
                    ListPsnRbt.Add(new ListRabbit()
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                        IdPesan = data.Id,
                        Pesan = campaignResult.Body=="" ? captions.FirstOrDefault() : campaignResult.Body,
                        dariCRM = msg.Source == "OutboxCRM"
                    });
                    if (captions.Count > 0)
                    {
						// Drops the marker used as Pesan; when the list is empty, nothing is
						// removed.
						captions.Remove(captions.FirstOrDefault());
                    }
					if(campaignResult.Body != "")
                    {
						await SendMessageText(campaignResult.Body, msg.ToId, IdAlias: msg.Data.Name);
						// Clearing Body means the attachment check below depends only on whether
						// any files exist; the cleared Body belongs to msg.Detail.
						campaignResult.Body = "";
                    }

					if (files.Count() > 0 && campaignResult.Body == "")
                    {
						step = 8;
						foreach (var file in files)
						{
							step = 9;
							// Files without an image extension are skipped in this branch.
							if (IsImage(Path.GetExtension(file.Filename)))
                            {
								await SendMessageImage(file.Filename, msg.ToId, msg.ToName, data.Id, 0, 0, campaignResult.Note, msg.Data.Name);
							}
						}
					}


				}
			}
            catch (Exception ex)
            {
				// Only the exception message and the step are logged; the message is not retried.
				Log.Error($"ProcessMessage step {step}: {ex.Message}", "Error");
			}
		}
	}
}
