/*
 * Deletes the logged person's most recent work-time change in a transaction and commits only if
 * the deleted row is the change the caller holds; otherwise it returns false with a rejection
 * message and caption.
 */
using System;
using CSBeHereEFModel;
using Lantavex.Entity;
using MilaLio.Utils;

namespace MilaLio.Modules;

public static class MyWorkTimeChangesUtils
{
	public static bool CancelLast(CsbehereDbContext dbctx, worktimechange wtc, int loggedPersonId, out string? messageBoxText, out string? caption)
	{
		try
		{
			using TransactionForNotifications transactionForNotifications = dbctx.BeginTransaction();
			int? deletedId = dbctx.deletelastworktimechange(loggedPersonId);
			if (deletedId.HasValue)
			{
				// A different id means another change became the latest in the meantime, so
				// returning here skips Commit.
				if (deletedId.Value != wtc.worktimechangeid)
				{
					messageBoxText = "Mazaná změna už není poslední změna prezence (v mezičase někdo již tuto změnu smazal nebo vytvořil jinou změnu prezence)";
					caption = "Úprava zamítnuta";
					return false;
				}
			}
			else
			{
				messageBoxText = "Někdo již tuto změnu prezence smazal";
				caption = "Úprava zamítnuta";
				return false;
			}

			transactionForNotifications.Commit();
		}
		catch (Exception ex)
		{
			if (PresenceAlreadyAuthorizedException.IsExceptionAlreadyAuthorizedException(ex))
			{
				messageBoxText = "Změna pracovní doby je už autorizována.";
				caption = "Úprava zamítnuta";
				return false;
			}
			// Exceptions other than the already-authorized case propagate unchanged.
			throw;
		}
		messageBoxText = null;
		caption = null;
		return true;
	}
}
