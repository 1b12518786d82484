/*
 * Serves the logged-in person's attendance page and its partial views: their entry devices,
 * today's and a month's presence, a monthly balance, and editing, deleting and authorizing
 * presences and vacation blocks, plus undoing the last work-time change. The person is always
 * taken from the session, and most actions open a CsbehereDbContext for the request. Lists are
 * materialized before the context is disposed. Destructive actions take two posts: with
 * messageBoxShowen false they return a confirmation MessageBox, and with true they do the work.
 * MonthView keeps the chosen month in the session under "SelectedMonth", so a later call with no
 * month reuses it.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Lantavex.Base;
using CSBeHereEFModel;
using CSBeHereWEB.Extensions;
using CSBeHereWEB.Extensions.CsAuthentication;
using CSBeHereWEB.Models.Attendance;
using CSBeHereSrvAccess.CSBeHereAccessReference;
using MilaLio;
using MilaLio.Const;
using MilaLio.Data;
using MilaLio.Modules;
using MilaLio.Utils;
using Newtonsoft.Json;

namespace CSBeHereWEB.Controllers
{
	/// <summary>
	/// Every action is gated by the dashboard module check. The presence and vacation actions also
	/// carry their own Role.Everyone attribute.
	/// </summary>
	[CsAuthorize(ModuleNames.DASHBOARD)]
    public class AttendanceController : Controller
    {
        public AttendanceController()
        {
        }

        public ActionResult Attendance()
        {
            // Marks the attendance page as the current page in the session before the model is
            // built for the logged-in user's nullable ID.
            Session["CurrentPage"] = WebConst.Attendance.This;
            AttendanceModel model = new AttendanceModel(Session.UserID());
            return View(model);
        }

        /// <summary>
        /// Lists every device of the DigEntry technology, not only the user's own, and passes them
        /// to the partial view through ViewBag.
        /// </summary>
        public ActionResult AllDevices()
        {
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // The List constructor runs the query while the context is still open. A lazy
                // query handed to the view would run after the using block had disposed the
                // context.
                List<authentdevice> devs = new List<authentdevice>(
                    dbc.authentdevices
                    .Where(d => d.devicetechid == AuthType.DigEntry));
                ViewBag.devices = devs;
            }
            return PartialView();
        }

        public ActionResult UserDevices()
        {
            // .Value throws InvalidOperationException when the session holds no user ID. The other
            // actions that read .Value behave the same way.
            int userId = Session.UserID().Value;

            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                List<authentdevice> userDevices;
                // Single throws if the person row is missing. Devices are listed only when at
                // least one of the person's roles grants swaccess_www; otherwise the view gets an
                // empty list.
                if (dbc.persons.Single(p => p.personid == userId).person_allroles.Any(par => par.swaccess_www))
                    userDevices = dbc.personswdevices
                        .Where(psd => psd.personid == userId)
                        .Include(psd => psd.authentdevice.toarea).ToList()
                        .Select(psd => psd.authentdevice)
                        .ToList();
                else
                    userDevices = new List<authentdevice>();
                // The area comes from the person's state row. If there is no row, SingleOrDefault
                // yields null and ?. gives a null name. More than one row throws.
                ViewBag.AreaName = dbc.personstates.Where(ps => ps.personid == userId).Select(ps => ps.area).SingleOrDefault()?.name;
                return PartialView(WebConst.Attendance.UserDevices, userDevices);
            }
        }

        /// <summary>
        /// Opens a software entry point on the user's behalf. It writes a fresh login token first
        /// and then calls the access service with the user name and that token as credentials.
        /// </summary>
        [HttpPost]
        public ActionResult OpenSWEntry(int entryId)
        {
            int userId = Session.UserID().Value;

            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                person p = dbc.persons.Find(userId);
                if (null == p)
                    return JsonResponse.Response("Osoba nebyla nalezena?!", HttpStatusCode.BadRequest);
                p.GenerateLoginToken();
                // The token is saved before the service call, so the stored token matches the
                // password sent below.
                dbc.SaveChanges();

                CSBeHereAccessClient client = new CSBeHereAccessClient();

                // The user name and token are both turned into UTF-16 bytes and then Base64. For
                // example, "a" becomes the bytes 61 00, which encode to "YQA=".
                client.ClientCredentials.UserName.UserName =
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(Session.UserName()));
                byte[] asByte = Encoding.Unicode.GetBytes(p.logintoken);
                client.ClientCredentials.UserName.Password = Convert.ToBase64String(asByte);

                client.TryPassSWDevice(entryId, AuthType.WWW);
                return JsonResponse.Response("Akce proběhla", HttpStatusCode.OK);
            }
        }

        public ActionResult TodayPresence()
        {
            int personId = Session.UserID().Value;

            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // Computes presence for one day only, from today's midnight to tomorrow's
                // midnight, for just the logged-in person.
                PresenceComputer pc = new PresenceComputer(dbc, DateTime.Today, DateTime.Today.AddDays(1), new[] { personId }, true);
                DefaultingDictionary<int, List<PersonPresence>> presPRS = PresenceUtils.FindPresenceAndPauses(pc);
                List<PersonAndPersence> phs = PresenceGridUtils.FindHolidayPresence(pc);
                // The selection and display ranges are both today. Only the first visualized day
                // is rendered below.
                var model = new PresenceVisualizer(presPRS[personId], phs, null, DateTime.Now, DateTime.Now, DateTime.Today, DateTime.Today.AddDays(1), personId, false);
                List<activity> generallyAct = model.ShowedActivities;
                // Null activities are dropped, then one activity is kept per colour. DistinctBy
                // keeps the first occurrence, so each legend colour appears once.
                generallyAct.RemoveAll(x => x == null);
                generallyAct = generallyAct.DistinctBy(x => x.color).ToList();
                var allActs = dbc.activities.OrderBy(a => a.normalordering).ToList();
                // The other activities are every activity in normalordering order, minus those
                // already shown for today.
                ViewBag.otherActivities = allActs.Except(generallyAct).ToList();
                ViewBag.showedActivities = generallyAct;
                return PartialView(model.Days.FirstOrDefault());
            }
        }

        /// <summary>
        /// Chooses the month in this order: the explicit argument, then the month saved in the
        /// session, then the current date. A session value that does not parse as a date also falls
        /// back to now.
        /// </summary>
        public ActionResult MonthView(DateTime? month)
        {
            int personId = Session.UserID().Value;
            if (!month.HasValue && Session["SelectedMonth"] != null)
            {
                // The session holds a DateTime written by this action, so the value round-trips
                // through ToString and TryParse.
                if (DateTime.TryParse(Session["SelectedMonth"].ToString(), out DateTime dt))
                    month = dt;
                else
                    month = DateTime.Now;
            }
            else if (!month.HasValue)
                month = DateTime.Now;

            List<PersonPresence> personPresence;
            List<PersonAndPersence> holidaysPresence;
            Dictionary<int, List<string>> balances;
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // The computation range runs from the first of the month to the first of the next
                // month. For 15 March, that is 1 March to 1 April.
                var pc = new PresenceComputer(dbc, month.Value.StartOfMonth(), month.Value.StartOfMonth().AddMonths(1), new[] { personId }, excludeWorkSchedules: true);
                personPresence = PresenceUtils.FindPresenceAndPauses(pc)[personId];
                holidaysPresence = PresenceGridUtils.FindHolidayPresence(pc);
                // All three results are fetched inside the using block because the visualizer is
                // built after the context is disposed.
                balances = PresenceGridUtils.ComputeBalances(pc);
                
            }

            // Days are displayed from the first to the last day of the month, while the data range
            // passed in matches the computation range above.
            var model = new PresenceVisualizer(personPresence, holidaysPresence, balances, month.Value.StartOfMonth(), month.Value.EndOfMonth(), month.Value.StartOfMonth(), month.Value.StartOfMonth().AddMonths(1), personId);
            // Saving the month here lets the next call without a month argument reopen the same
            // month.
            Session["SelectedMonth"] = month.Value;
            return PartialView(model.Days);
        }

        /// <summary>
        /// Shows one figure for a chosen month. With no activityId it is the person's overall
        /// balance; with an activityId it is the time taken in that activity.
        /// </summary>
        public ActionResult OtherMonthsPresence(DateTime? month, int? activityId)
        {
            int personId = Session.UserID().Value;
            ViewBag.ActivityId = activityId;
            month = Session.TryGetMonth("otherMonthsPresence", month, DateTime.Now);
            ViewBag.OtherMonth2 = month.Value;
            TimeSpan timeSpan;
            using CsbehereDbContext dbContext = new CsbehereDbContext();
            if (activityId == null)
            {
                ViewBag.Label = generally.BalanceFor;
                timeSpan = PresenceUtils.computepersonbalance(dbContext, month.Value.StartOfMonth(), month.Value.LastDayOfMonth(), personId);
            }
            else
            {
                ViewBag.Label = Sentences.TakenInMonth;
                // The range runs over the calendar month of month, for 15 March that is 1 March to
                // 31 March.
                timeSpan = PresenceUtils.computepersonstats(dbContext, month.Value.StartOfMonth(), month.Value.LastDayOfMonth(), new []{personId}, false).Sum(d =>
                    d.activitysums?[activityId.Value] ?? TimeSpan.Zero);
            }
            // An empty string stands in when the formatter returns null.
            ViewBag.OtherMonthSaldo = timeSpan.ToHoursAndMinutes() ?? "";
            return PartialView();
        }

        /// <summary>
        /// Deletes one presence identified by the base64 token. The first post asks for
        /// confirmation and the second post deletes.
        /// </summary>
        [HttpPost]
        [CsAuthorize(Role.Everyone)] // protože zaměstnanci si provolávají tuto akci a např. dělníci nemají v poledních všechny Roly
        public ActionResult DeletePresence(string base64, int presenceUserId, bool messageBoxShowen)
        {
            int? loggedPersonId = Session.UserID();
            if (string.IsNullOrEmpty(base64))
                return PartialView("MessageBox", MessageBox.Warning("Neplatný identifikátor prezence."));

            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // Resolves the token to the presence of presenceUserId. A null result means it no
                // longer matches, so the page must be refreshed.
                var presenceWrap = base64.AssignPresence(dbc, presenceUserId);

                if (presenceWrap == null)
                    return PartialView("MessageBox", MessageBox.Missing(Sentences.RequestedPresenceNotFoundRefreshPage));

                // The permission check runs on both posts, so a confirmed delete is checked again
                // before anything is removed.
                if (presenceWrap.CanByEditedBy(loggedPersonId))
                {
                    if (messageBoxShowen)
                    {
                        try
                        {
                            // The deletion is recorded as a Delete work-time change made by the
                            // logged-in person, using the authentication ID that the presence
                            // gives for deleting.
                            dbc.deletepresence(loggedPersonId, presenceWrap.Presence.basepresence.GetAuthenticationIdForDeleting(), WorkTimeChangeType.Delete);

                        }
                        catch (Exception e) when (MilaLio.Modules.PresenceAlreadyAuthorizedException.IsExceptionAlreadyAuthorizedException(e))
                        {
                            return PartialView("MessageBox",
                                MessageBox.Info(
                                    "Úprava zamítnuta - Požadovaná úprava by pozměnila už autorizovanou prezenci.",
                                    string.Empty));
                        }
                        return JsonResponse.StringResponse("deleted");
                    }
                    else
                        return PartialView("MessageBox", MessageBox.Delete(Sentences.DeleteMessage, "confirm-presence-delete", "close-presence-delete"));

                }
                else
                    return PartialView("MessageBox", MessageBox.Info(Sentences.MissPermEditPresence, "close-presence-delete"));
            }
        }

        /// <summary>
        /// Authorizes the work-time changes behind one presence. Block presences, meaning requests
        /// with a vacationid, are rejected by throwing.
        /// </summary>
        [HttpPost]
        [CsAuthorize(Role.Everyone)] // protože zaměstnanci si provolávají tuto akci a např. dělníci nemají v poledních všechny Roly
        public ActionResult AuthorizePresence(string base64, int presenceUserID, int? vacationid)
        {
            if (vacationid.HasValue)
                throw new NotImplementedException("Úprava blokové prezence není implementovaná.");

            int? loggedPersonId = Session.UserID();
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                var presenceWrap = base64.AssignPresence(dbc, presenceUserID);

                if (presenceWrap == null)
                    return PartialView("MessageBox", MessageBox.Missing(Sentences.RequestedPresenceNotFoundRefreshPage));

                // The logged-in person must be allowed to change the other person's pass presence.
                // Otherwise the reply is a 403 with a message.
                if (dbc.CanPersonChangePassPresenceOfOtherPerson(loggedPersonId, presenceUserID))
                    dbc.TestAndAuthorizePresences(presenceWrap.GetWorkTimeChangeIdsToAuthorize().ToArray(), new int[] { }, loggedPersonId);
                else
                    return JsonResponse.Response(Sentences.MissPermEditPresence, HttpStatusCode.Forbidden);

                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// One endpoint opens, validates and saves the presence edit dialog. The editShowen flag
        /// tells it whether it is showing the form or handling a submitted form.
        /// </summary>
        [HttpPost]
        [CsAuthorize(Role.Everyone)] // protože zaměstnanci si provolávají tuto akci a např. dělníci nemají v poledních všechny Roly
        public ActionResult ShowEditDialog(string base64, int? presenceUserID, bool? fillEnd, bool? editShowen, MilaLio.Modules.ValueType? from, string initTime, string fromTime, MilaLio.Modules.ValueType? to, string toTime, int? duty, int? area, int? activity, string note)
        {
            int loggedPersonId = Session.UserID().Value;
            EditPresenceDialogModel presence;
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                // Unless the token, the owner and fillEnd are all given, a new presence is
                // prepared for the logged-in person at initTime. presenceUserID is then set so the
                // later .Value cannot fail.
                if (!(!string.IsNullOrEmpty(base64) && presenceUserID.HasValue && fillEnd.HasValue))
                {
                    presence = new EditPresenceDialogModel(loggedPersonId, loggedPersonId, initTime) { PresenceUserID = loggedPersonId };
                    presenceUserID = loggedPersonId;
                }
                else
                {
                    var presenceWrap = base64.AssignPresence(dbc, presenceUserID.Value);

                    if (presenceWrap == null)
                        return JsonResponse.Response(Sentences.RequestedPresenceNotFoundRefreshPage, HttpStatusCode.Forbidden);

                    // For an existing presence, fillEnd is passed through to the model with the
                    // base presence.
                    presence = new EditPresenceDialogModel(base64, loggedPersonId, presenceWrap.Presence.basepresence, fillEnd.Value)
                    {
                        PresenceUserID = presenceUserID.Value
                    };
                }

                if (presence.CanEdit)
                {
                    // With editShowen true, the posted values are applied, and the presence is
                    // saved only if the model then allows confirmation.
                    if (editShowen.GetValueOrDefault(false))
                    {
                        presence.SetNewValues(loggedPersonId, presenceUserID.Value, duty, area, activity, from, fromTime.ToDateTime(), to, toTime.ToDateTime(), note);

                        if (presence.CanConfirm)
                            try
                            {
                                presence.Save();
                                return PartialView("EditForm", presence);
                            }
                            catch (PresenceAlreadyAuthorizedException)
                            {
                                // Alerts are returned with 202 Accepted rather than 200, which
                                // separates them from the normal form reply. The vacation dialog
                                // uses the same status.
                                Response.StatusCode = (int)HttpStatusCode.Accepted;
                                return PartialView("Alert",
                                    new[] { "Úprava zamítnuta", "Požadovaná úprava by pozměnila už autorizovanou prezenci." });
                            }
                        else
                        {
                            Response.StatusCode = (int) HttpStatusCode.Accepted;
                            return PartialView("Alert", new[] {presence.ErrorMessage, ""});
                        }
                    }
                    else
                        return PartialView("EditForm", presence);
                }
                else
                    return JsonResponse.Response(Sentences.MissPermEditPresence, HttpStatusCode.Forbidden);
            }
        }

        [HttpPost]
        [CsAuthorize(Role.Everyone)]
        public ActionResult ShowVacationDialog(int? vacationid, VacationType? vtype, int? duty, int? activity, DateTime? dateTo, DateTime? dateFrom, 
            DayPart? fraction, string note, bool save)
        {
            int? loggedPersonId = Session.UserID();
            // Both local helpers set 202 Accepted. One renders a MessageBox and the other an
            // Alert, both with an empty second text.
            PartialViewResult GenerallyWarnResponse(string message)
            {
                Response.StatusCode = (int)HttpStatusCode.Accepted;
                return PartialView("MessageBox", MessageBox.Info(message, string.Empty));
            }

            PartialViewResult GenerallyAlertResponse(string message)
            {
                Response.StatusCode = (int)HttpStatusCode.Accepted;
                return PartialView("Alert", new[] { message, "" });
            }

            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                vacation vacation = null;
                person selectedPerson = null;

                // An existing vacation decides whose block is edited, through its personduty.
                // Without one, or if that person is missing, the block belongs to the logged-in
                // person.
                if (vacationid.HasValue)
                {
                    vacation = dbc.vacations.SingleOrDefault(v => v.vacationid == vacationid);
                    if (vacation == null)
                        return GenerallyWarnResponse(string.Format("{0} (ID = {1}).", Sentences.ThisVacationDoesntExist, vacationid));
                    selectedPerson = (from p in dbc.persons where p.personid == vacation.personduty.personid select p).SingleOrDefault();
                }
                if (selectedPerson == null)
                    selectedPerson = (from p in dbc.persons where p.personid == loggedPersonId select p).SingleOrDefault();

                // A non-null vtype means the form was posted with values. A null vtype means the
                // dialog is being opened for the first time.
                if (vtype != null)
                {
                    EditVacationDialogModel model = new EditVacationDialogModel(dbc, loggedPersonId, selectedPerson, vacation, vtype, dateTo, dateFrom, fraction, duty, activity, note);

                    // Saving validates first. An existing block goes through ShowEditDialog, while
                    // a new block needs a schedule in the session and goes through ShowAddDialog.
                    // Both then save with an overlap check, and any failure returns the model's
                    // message as an alert.
                    if (save)
                    {
                        if (!model.CanConfirm)
                            return GenerallyAlertResponse(model.ErrorMessage);
                        if (vacationid.HasValue)
                        {

                            if (!model.ShowEditDialog())
                                return GenerallyAlertResponse(model.ErrorMessage);
                            if (!model.SaveChangesAndCheckOverlap())
                                return GenerallyAlertResponse(model.ErrorMessage);
                        }
                        else
                            if (Session.HaveSchedule())
                            {
                                if (!model.ShowAddDialog(out _))
                                    return GenerallyAlertResponse(model.ErrorMessage);
                                if (!model.SaveChangesAndCheckOverlap())
                                    return GenerallyAlertResponse(model.ErrorMessage);
                            }
                            else
                                return GenerallyAlertResponse(Sentences.DontAccess);
                        return JsonResponse.Response("saved", HttpStatusCode.OK);
                    }
                    else
                    {
                        // Without save, the time is recomputed and the form is redrawn so the user
                        // sees the effect of the current values.
                        model.ComputeTime();
                        return PartialView("VacationEditForm", model);
                    }
                }
                else
                {
                    EditVacationDialogModel model;

                    if (vacationid.HasValue)
                    {
                        model = new EditVacationDialogModel(vacation, loggedPersonId.Value, dbc);
                        if (!model.ShowEditDialog())
                            return GenerallyWarnResponse(model.ErrorMessage);
                    }
                    else
                        if (Session.HaveSchedule())
                        {
                            // A new block starts with the default vacation type and with dateFrom,
                            // or now if dateFrom is missing.
                            model = new EditVacationDialogModel(dbc, loggedPersonId, selectedPerson, vtype.GetValueOrDefault(), dateFrom.GetValueOrDefault(DateTime.Now));
                            if (!model.ShowAddDialog(out _))
                                return GenerallyWarnResponse(model.ErrorMessage);
                        }
                        else
                            return GenerallyWarnResponse(Sentences.DontAccess);

                    // Opening can succeed and still leave an error message. That message is shown
                    // as a warning instead of the form.
                    if (!string.IsNullOrEmpty(model.ErrorMessage))
                        return GenerallyWarnResponse(model.ErrorMessage);

                    model.ComputeTime();
                    return PartialView("VacationEditForm", model);
                }
            }
        }

        /// <summary>
        /// Deletes a vacation block. The first post asks for confirmation and the second post
        /// removes it.
        /// </summary>
        [HttpPost]
        [CsAuthorize(Role.Everyone)] // protože zaměstnanci mají pravo mazat dovolené a např. dělníci nemají všechny Roly
        public ActionResult DeleteVacation(int vacationID, bool messageBoxShowen)
        {
            int? loggedPersonId = Session.UserID();
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                var vacation = dbc.vacations.SingleOrDefault(v => v.vacationid == vacationID);
                if (vacation == null)
                    return PartialView("MessageBox", MessageBox.Warning(String.Format("{0} (ID = {1}).", Sentences.ThisVacationDoesntExist, vacationID)));

                person person = dbc.persons.SingleOrDefault(a => a.personid == vacation.personduty.personid);

                // Refuses to continue if the context already tracks changes, so the SaveChanges
                // below commits only this removal.
                if (dbc.ChangeTracker.HasChanges())
                    throw new InvalidOperationException(Sentences.NotSavedDBChangesNotPosVacEdit);
                // Without vacation rights, a person may delete only their own block, and only
                // while it is not authorized (presauthid is null). A person with rights skips both
                // checks.
                if (!person.HaveRightForVacationChanges(dbc, loggedPersonId))
                {
                    if (loggedPersonId != person.personid)
                        return PartialView("MessageBox", MessageBox.Info(Sentences.YouDotHavePermEditBlock, "close-vacation-delete"));
                    if (vacation.presauthid != null)
                        return PartialView("MessageBox", MessageBox.Info(Sentences.ThisBlockIsAuthorizedCannotDel, "close-vacation-delete"));
                }
                    


                if (messageBoxShowen)
                {
                    // The block is removed from its duty's collection before RemoveVacation
                    // records the deletion by the logged-in person. Both are committed together.
                    vacation.personduty.vacations.Remove(vacation);
                    dbc.RemoveVacation(vacation, loggedPersonId);
                    dbc.SaveChanges();
                    return JsonResponse.StringResponse("deleted");
                }
                else
                    return PartialView("MessageBox", MessageBox.Delete(Sentences.DoYouWishDeleteBlockPres + "<br>(" + vacation.activity.name + " " + generally.From.ToLower() + " " + vacation.datefrom.ToShortDateString() + ")", "confirm-vacation-delete", "close-vacation-delete"));
            }
        }

        /// <summary>
        /// Undoes the logged-in person's most recent work-time change, which is the one with the
        /// latest madeat. The change is found again on each post.
        /// </summary>
        [HttpPost]
        [CsAuthorize(Role.Everyone)] // protože zaměstnanci mohou revertovat
        public ActionResult CancelLast(bool messageBoxShowen)
        {
            int? userID = Session.UserID();
                        
            using (CsbehereDbContext dbc = new CsbehereDbContext())
            {
                var wtc = dbc.worktimechanges.Where(wt => wt.personid == userID.Value).OrderByDescending(wt => wt.madeat).FirstOrDefault();
                if (wtc == null)
                    return PartialView("MessageBox", MessageBox.Info("Nebyla nalezena žádná změna pracovní doby.", "close-cancel-last"));

                if (messageBoxShowen)
                {
                    // CancelLast reports failure through its return value, and the error text is
                    // shown in an info box.
                    if (!MyWorkTimeChangesUtils.CancelLast(dbc, wtc, userID.Value, out var error, out _))
                        return PartialView("MessageBox", MessageBox.Info(error, "close-cancel-last"));
                }
                else
                {
                    // The irreversible-delete prompt shows when the change was made and the name
                    // of wtc.person1. That name is blank when person1 is null.
                    return PartialView("MessageBox", MessageBox.Delete(string.Format("Opravdu NEVRATNĚ smazat změnu prezence provedenou {0} uživatelem {1}?", wtc.madeat, wtc.person1?.firstnamelastname), "confirm-cancel-last", "close-cancel-last"));
                }
            }
            // Reached only after a confirmed, successful cancel.
            return JsonResponse.StringResponse("canceled");
        }
    }
}
