// Placeholder for the vendor page script added to the console page at document creation (where window.__rapDispatch would come from).
