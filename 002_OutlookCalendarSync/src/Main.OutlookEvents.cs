/*
 * Subscribes to item events on the Outlook calendar folder's Items collection through a COM event
 * dispatcher and forwards them to OnOutlookItemChanged. Each handled dispatch id is queued onto
 * the form's UI thread. Registering always tears down any earlier dispatcher first. Unregistering
 * disposes the dispatcher and clears the field.
 */
using Microsoft.Extensions.Logging;
using System;

namespace OutlookCalendarSync;

public partial class Main : Form
{
	private void RegisterOutlookEventHandlers()
	{
		if (_calendarFolder == null)
		{
			_logger.LogError("The field _calendarFolder is not initialized");
			return;
		}

		// Dropping any earlier dispatcher first keeps a repeated call from leaving two live
		// subscriptions that would each call OnOutlookItemChanged.
		UnregisterOutlookEventHandlers();
		_logger.LogDebug("Subscribing for Outlook calendar change events...");
		try
		{
			_calendarItemsEventsDispatcher = new ComEventDispatcher(new Guid("00063077-0000-0000-c000-000000000046"), _calendarFolder.Items);

			// The COM event may arrive off the UI thread, so BeginInvoke queues the work onto the
			// form's thread without blocking the caller.
			_calendarItemsEventsDispatcher.Event += (object s, DispatcherEventArgs e) =>
			{
				switch (e.DispId)
				{
					case 61441:
						dynamic itemAdded = e.Arguments[0];
						BeginInvoke(new Action(() =>
						{
							OnOutlookItemChanged(itemAdded);
						}));
						break;
					case 61442:
						dynamic itemChanged = e.Arguments[0];
						BeginInvoke(new Action(() =>
						{
							OnOutlookItemChanged(itemChanged);
						}));
						break;
					// No argument is read for this id, so the handler receives null instead of an
					// item.
					case 61443:
						BeginInvoke(new Action(() =>
						{
							OnOutlookItemChanged(null);
						}));
						break;
				}
			};
		}
		catch (Exception ex)
		{
			// Messages mentioning QueryInterface are logged as the likely Outlook-closed case,
			// without the exception text.
			if (ex.Message.Contains("QueryInterface", StringComparison.OrdinalIgnoreCase))
			{
				_logger.LogError("Error occurred while subscribing Outlook calendar change event handlers (Outlook closed?)");
			}
			else
			{
				_logger.LogError($"Error occurred while subscribing Outlook calendar change event handlers: {ex.Message}");
			}
		}
	}

	private void UnregisterOutlookEventHandlers()
	{
		if (_calendarFolder != null && _calendarItemsEventsDispatcher != null)
		{
			_logger.LogDebug("Unsubscribing from Outlook calendar change events...");
			try
			{
				_calendarItemsEventsDispatcher.Dispose();
				// Clearing the field lets a later call skip disposal; if Dispose throws, the field
				// keeps the old dispatcher.
				_calendarItemsEventsDispatcher = null;
			}
			catch (Exception ex)
			{
				if (ex.Message.Contains("QueryInterface", StringComparison.OrdinalIgnoreCase))
				{
					_logger.LogError("Error occurred while unsubscribing Outlook calendar change event handlers (Outlook closed?)");
				}
				else
				{
					_logger.LogError($"Error occurred while unsubscribing Outlook calendar change event handlers: {ex.Message}");
				}
			}
		}
	}
}
