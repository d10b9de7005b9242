namespace MiteRa.Desktop;

public static partial class L
{
    /// <summary>
    /// The Greek translation. Keys are the English strings in the code; assembling a sentence
    /// goes through L.F, where whole clauses are translated rather than the pieces.
    /// </summary>
    private static readonly Dictionary<string, string> El = new()
    {
        // Main tabs
        ["Inbox"] = "Εισερχόμενα", ["Outbox"] = "Εξερχόμενα", ["Send SMS"] = "Αποστολή SMS",
        ["Contacts"] = "Επαφές", ["Groups"] = "Ομάδες", ["Campaigns"] = "Καμπάνιες",
        ["Inbox ({0} new)"] = "Εισερχόμενα ({0} νέα)",

        // Grid headers
        ["Time"] = "Ώρα", ["From"] = "Από", ["To"] = "Προς", ["Name"] = "Όνομα", ["Message"] = "Μήνυμα",
        ["Status"] = "Κατάσταση", ["Campaign"] = "Καμπάνια", ["Mobile"] = "Κινητό", ["Job"] = "Επάγγελμα", ["City"] = "Πόλη",
        ["Area"] = "Περιοχή", ["Category"] = "Κατηγορία", ["Salesman"] = "Πωλητής", ["Contact person"] = "Υπεύθυνος",
        ["Code"] = "Κωδικός", ["Created"] = "Δημιουργία", ["Total"] = "Σύνολο",
        ["Sent"] = "Στάλθηκαν", ["Failed"] = "Απέτυχαν", ["Pending"] = "Σε αναμονή",
        ["state:sent"] = "στάλθηκε", ["state:failed"] = "απέτυχε", ["state:received"] = "ελήφθη",
        ["state:running"] = "σε εξέλιξη", ["state:done"] = "ολοκληρώθηκε", ["state:cancelled"] = "ακυρώθηκε",
        ["Single message"] = "Μεμονωμένο μήνυμα",

        // Toolbar, status strip, tray
        ["Settings…"] = "Ρυθμίσεις…",
        ["{0} contacts"] = "{0} επαφές", ["{0} waiting to send"] = "{0} σε αναμονή αποστολής",
        ["send queue empty"] = "ουρά αποστολής κενή",
        ["Cannot reach the SMS server at {0}: {1}"] = "Δεν υπάρχει σύνδεση με τον διακομιστή SMS {0}: {1}",
        ["Starting…"] = "Εκκίνηση…",
        ["{0} new message"] = "{0} νέο μήνυμα", ["{0} new messages"] = "{0} νέα μηνύματα",
        ["Open MiteRa"] = "Άνοιγμα MiteRa", ["Exit"] = "Έξοδος",
        ["MiteRa is still running"] = "Το MiteRa συνεχίζει να τρέχει",
        ["New SMS still show on the tray icon. Right-click the icon → Exit to quit."] =
            "Θα βλέπετε τα νέα SMS στο εικονίδιο. Δεξί κλικ στο εικονίδιο → Έξοδος για τερματισμό.",
        ["MiteRa · click to open"] = "MiteRa · κλικ για άνοιγμα",

        // Inbox and Send
        ["Search:"] = "Αναζήτηση:", ["search"] = "αναζήτηση", ["Reply"] = "Απάντηση", ["New message"] = "Νέο μήνυμα",
        ["One number:"] = "Ένας αριθμός:", ["Groups:"] = "Ομάδες:", ["Campaign name:"] = "Όνομα καμπάνιας:",
        ["Message:"] = "Μήνυμα:", ["Send"] = "Αποστολή", ["optional, for bulk sends"] = "προαιρετικό, για μαζικές αποστολές",
        ["   ·   no group selected"] = "   ·   δεν επιλέχθηκε ομάδα", ["   ·   up to {0} recipients"] = "   ·   έως {0} παραλήπτες",
        ["{0} chars · {1} SMS · Unicode (Greek): 70 per SMS"] = "{0} χαρακτήρες · {1} SMS · Unicode (ελληνικά): 70 ανά SMS",
        ["{0} chars · {1} SMS · GSM: 160 per SMS"] = "{0} χαρακτήρες · {1} SMS · GSM: 160 ανά SMS",
        ["Type a message first."] = "Γράψτε πρώτα το μήνυμα.",
        ["Enter a Greek mobile number (69…)."] = "Δώστε ελληνικό κινητό (69…).",
        ["Send this SMS to {0}?\n\n{1}"] = "Αποστολή αυτού του SMS στο {0};\n\n{1}",
        ["Queued. It appears in the Outbox once the gateway confirms it."] =
            "Μπήκε στην ουρά. Θα εμφανιστεί στα Εξερχόμενα μόλις το επιβεβαιώσει η πύλη.",
        ["Tick one or more groups."] = "Τσεκάρετε μία ή περισσότερες ομάδες.",
        ["Send to {0}: up to {1} recipients ({2} SMS each, about {3} min at the gateway's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?"] =
            "Αποστολή στις ομάδες {0}: έως {1} παραλήπτες ({2} SMS ο καθένας, περίπου {3} λεπτά με τον ρυθμό της πύλης).\n\n{4}\n\nΗ αποστολή δεν αναιρείται. Συνέχεια;",
        ["Campaign \"{0}\" queued for {1} recipient(s). Follow it in the Campaigns tab."] =
            "Η καμπάνια «{0}» μπήκε στην ουρά για {1} παραλήπτες. Δείτε την πρόοδο στην καρτέλα Καμπάνιες.",

        // Contacts tab
        ["name, number, ΑΦΜ, email…"] = "όνομα, αριθμός, ΑΦΜ, email…",
        ["Category:"] = "Κατηγορία:", ["Job:"] = "Επάγγελμα:", ["Area:"] = "Περιοχή:", ["City:"] = "Πόλη:",
        ["Salesman:"] = "Πωλητής:", ["Client group:"] = "Ομάδα πελάτη:", ["Category 1:"] = "Κατηγορία 1:",
        ["Category 1"] = "Κατηγορία 1",
        ["Active in ERP only"] = "Μόνο ενεργοί στο ERP", ["Show removed from ERP"] = "Και όσοι αφαιρέθηκαν",
        ["Clear filters"] = "Καθαρισμός", ["{0} contact(s)"] = "{0} επαφές",
        ["Refresh from ERP"] = "Ανανέωση από ERP", ["Add…"] = "Προσθήκη…", ["Delete"] = "Διαγραφή",
        ["Add selected to group ▾"] = "Επιλεγμένοι σε ομάδα ▾",
        ["Add all matching to group ▾"] = "Όλοι όσοι φαίνονται σε ομάδα ▾",
        ["active in ERP"] = "ενεργοί στο ERP", ["no filter"] = "χωρίς φίλτρο",
        ["Select one or more contacts first."] = "Επιλέξτε πρώτα μία ή περισσότερες επαφές.",
        ["Added {0} contact(s) to \"{1}\"."] = "Προστέθηκαν {0} επαφές στην ομάδα «{1}».",
        ["Add all {0} contacts shown ({1}) to \"{2}\"?"] = "Να προστεθούν και οι {0} επαφές που ταιριάζουν στο φίλτρο ({1}) στην ομάδα «{2}»;",
        ["Read all contacts from the ERP now? New mobiles are added and details are updated."] =
            "Ανάγνωση όλων των επαφών από το ERP τώρα; Τα νέα κινητά προστίθενται και τα στοιχεία ενημερώνονται.",
        ["Import failed: {0}"] = "Η εισαγωγή απέτυχε: {0}",
        ["Read {0} rows and found {1} distinct mobiles (69…).\n{2} new, {3} updated"] =
            "Διαβάστηκαν {0} εγγραφές και βρέθηκαν {1} διαφορετικά κινητά (69…).\n{2} νέα, {3} ενημερώθηκαν",
        [", {0} no longer in the ERP (kept, but not messaged)."] =
            ", {0} δεν υπάρχουν πια στο ERP (κρατήθηκαν, αλλά δεν λαμβάνουν μηνύματα).",
        ["This number is already in the contacts; only the name was updated (if given)."] =
            "Ο αριθμός υπάρχει ήδη στις επαφές. Ενημερώθηκε μόνο το όνομα (αν δόθηκε).",
        ["action:contact.reactivate"] = "Επανενεργοποίηση επαφής",
        ["action:contact.edit"] = "Αλλαγή επαφής", ["Source"] = "Πηγή", ["Source:"] = "Πηγή:", ["All"] = "Όλες",
        ["ERP"] = "ERP", ["Manual"] = "Χειροκίνητη",
        ["Edit…"] = "Επεξεργασία…", ["Edit contact"] = "Επεξεργασία επαφής", ["Select one contact."] = "Επιλέξτε μία επαφή.",
        ["This number is already in the contacts as «{0}». To change it, use Edit on that contact."] =
            "Ο αριθμός υπάρχει ήδη στις επαφές ως «{0}». Για αλλαγές χρησιμοποιήστε την «Επεξεργασία…» σε εκείνη την επαφή.",
        ["This number is already in the contacts as «{0}» (from the ERP). Changes to ERP contacts are made in the ERP."] =
            "Ο αριθμός υπάρχει ήδη στις επαφές ως «{0}» (από το ERP). Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.",
        ["This contact comes from the ERP. Changes to ERP contacts are made in the ERP."] =
            "Η επαφή προέρχεται από το ERP. Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.",
        ["ERP contacts cannot be deleted here; they are managed in the ERP."] =
            "Οι επαφές του ERP δεν διαγράφονται από εδώ. Η διαχείρισή τους γίνεται στο ERP.",
        ["Delete {0} manual contact(s)?"] = "Διαγραφή {0} χειροκίνητων επαφών;",
        ["{0} ERP contact(s) in the selection are not deleted."] = "{0} επαφές του ERP στην επιλογή δεν θα διαγραφούν.",
        ["ERP contacts are changed in the ERP."] = "Οι αλλαγές στις επαφές του ERP γίνονται στο ERP.",
        ["Contact not found."] = "Η επαφή δεν βρέθηκε.",
        ["Add contact"] = "Προσθήκη επαφής", ["Mobile number (69…):"] = "Κινητό (69…):", ["Name:"] = "Όνομα:",
        ["Delete {0} contact(s)? Contacts from the ERP come back at the next refresh."] =
            "Διαγραφή {0} επαφών; Όσες προέρχονται από το ERP θα επανέλθουν στην επόμενη ανανέωση.",

        // Groups
        ["New group…"] = "Νέα ομάδα…",
        ["New group"] = "Νέα ομάδα", ["Group name:"] = "Όνομα ομάδας:", ["Rename…"] = "Μετονομασία…",
        ["Rename group"] = "Μετονομασία ομάδας", ["Delete group"] = "Διαγραφή ομάδας",
        ["Delete group \"{0}\"? Its contacts stay in Contacts."] =
            "Διαγραφή της ομάδας «{0}»; Οι επαφές της παραμένουν στις Επαφές.",
        ["Remove selected members"] = "Αφαίρεση επιλεγμένων μελών", ["Send SMS to this group"] = "Αποστολή SMS στην ομάδα",
        ["{0} member(s) in \"{1}\""] = "{0} μέλη στην ομάδα «{1}»",
        [" · {0} removed from ERP (grey, skipped when sending)"] =
            " · {0} αφαιρέθηκαν από το ERP (γκρι, παραλείπονται στις αποστολές)",

        // Campaigns
        ["Refresh"] = "Ανανέωση", ["Cancel campaign"] = "Ακύρωση καμπάνιας",
        ["Show single messages"] = "Εμφάνιση μεμονωμένων μηνυμάτων",
        ["Cancel \"{0}\"? {1} unsent message(s) will not be sent."] =
            "Ακύρωση της καμπάνιας «{0}»; {1} μηνύματα που δεν έχουν σταλεί δεν θα σταλούν.",

        // Settings dialog
        ["Settings"] = "Ρυθμίσεις", ["Server URL:"] = "Διακομιστής:", ["API key:"] = "Κλειδί API:",
        ["Language:"] = "Γλώσσα:", ["Save"] = "Αποθήκευση", ["Cancel"] = "Άκυρο", ["OK"] = "OK",

        // Log and its Excel export
        ["Log"] = "Καταγραφή", ["Export to Excel…"] = "Εξαγωγή σε Excel…",
        ["Excel workbook"] = "Βιβλίο εργασίας Excel",
        ["Exported {0} log entries to\n{1}"] = "Εξήχθησαν {0} εγγραφές της καταγραφής στο\n{1}",
        ["Could not save the file: {0}"] = "Δεν ήταν δυνατή η αποθήκευση του αρχείου: {0}",
        ["App"] = "Εφαρμογή", ["Info"] = "Πληροφορίες", ["Exported"] = "Εξαγωγή",
        ["Search"] = "Αναζήτηση", ["(none)"] = "(καμία)", ["Entries"] = "Εγγραφές",
        ["By"] = "Χρήστης", ["Started by"] = "Από χρήστη", ["User"] = "Χρήστης", ["Computer"] = "Υπολογιστής",
        ["Action"] = "Ενέργεια", ["Details"] = "Λεπτομέρειες", ["user, computer, IP, number, text…"] =
            "χρήστης, υπολογιστής, IP, αριθμός, κείμενο…",
        ["IP = the computer's network address as seen by the server. User and computer are reported by the app."] =
            "IP: όπως τη βλέπει ο διακομιστής · Χρήστης, υπολογιστής: όπως τα δηλώνει η εφαρμογή",
        ["action:sms.send"] = "Αποστολή SMS", ["action:campaign.start"] = "Έναρξη καμπάνιας",
        ["action:campaign.cancel"] = "Ακύρωση καμπάνιας", ["action:contact.add"] = "Νέα επαφή",
        ["action:contact.rename"] = "Αλλαγή ονόματος επαφής",
        ["action:contact.delete"] = "Διαγραφή επαφής", ["action:import"] = "Ανανέωση από ERP",
        ["action:group.create"] = "Νέα ομάδα", ["action:group.rename"] = "Μετονομασία ομάδας",
        ["action:group.delete"] = "Διαγραφή ομάδας", ["action:group.add"] = "Προσθήκη σε ομάδα",
        ["action:group.remove"] = "Αφαίρεση από ομάδα",
        ["action:rejected"] = "Απόρριψη (λάθος κλειδί)",
        ["action:client.connect"] = "Σύνδεση εφαρμογής", ["action:client.disconnect"] = "Αποσύνδεση εφαρμογής",
        ["action:gateway.connect"] = "Σύνδεση με την πύλη SMS", ["action:gateway.disconnect"] = "Αποσύνδεση από την πύλη SMS",
        ["action:server.start"] = "Εκκίνηση διακομιστή", ["action:server.stop"] = "Τερματισμός διακομιστή",

        // Campaign details
        ["Campaign"] = "Καμπάνια", ["number or name"] = "αριθμός ή όνομα",
        ["Sent at"] = "Στάλθηκε", ["Attempts"] = "Προσπάθειες", ["Error"] = "Σφάλμα", ["Close"] = "Κλείσιμο",
        ["Show:"] = "Εμφάνιση:", ["Created:"] = "Δημιουργία:", ["Status:"] = "Κατάσταση:",
        ["Started by:"] = "Από χρήστη:", ["IP:"] = "IP:", ["Recipients:"] = "Παραλήπτες:",
        ["Sent / failed / pending:"] = "Στάλθηκαν / απέτυχαν / σε αναμονή:",
        ["Campaign not found."] = "Η καμπάνια δεν βρέθηκε.",

        // Customers tab
        ["Customer type"] = "Οικογένεια πελάτη", ["Group"] = "Ομάδα", ["Profession"] = "Επάγγελμα",
        ["Prefecture"] = "Νομός", ["Last purchase"] = "Τελ. αγορά", ["Purchases"] = "Αγορές",
        ["Spent €"] = "Αγορές €", ["GDPR"] = "GDPR",
        ["Send SMS to all matching…"] = "SMS σε όλους όσους ταιριάζουν…", ["Purchases…"] = "Αγορές…",
        ["Signed"] = "Υπογεγραμμένο", ["Not signed"] = "Χωρίς έντυπο",
        ["Customer"] = "Πελάτης", ["Type:"] = "Οικογένεια:", ["Group:"] = "Ομάδα:", ["Profession:"] = "Επάγγελμα:",
        ["Sex:"] = "Φύλο:", ["Kind:"] = "Είδος:", ["Address"] = "Διεύθυνση", ["Region:"] = "Περιφέρεια:",
        ["Prefecture:"] = "Νομός:", ["Postcode:"] = "Τ.Κ.:", ["GDPR:"] = "GDPR:",
        ["Bought"] = "Αγόρασε", ["Family:"] = "Οικογένεια:", ["Sub-family:"] = "Ομάδα:", ["Brand:"] = "Προμηθευτής:",
        ["Range:"] = "Υποκατηγορία:", ["Store:"] = "Κατάστημα:", ["from:"] = "από:", ["to:"] = "έως:",
        ["Also"] = "Επίσης", ["Did NOT buy family:"] = "ΔΕΝ αγόρασε οικογένεια:",
        ["Last purchase from:"] = "Τελευταία αγορά από:", ["Spent at least €:"] = "Αγορές τουλάχιστον €:",
        ["GDPR signed"] = "με έντυπο GDPR", ["no GDPR form"] = "χωρίς έντυπο GDPR",
        ["bought"] = "αγόρασε", ["did not buy"] = "δεν αγόρασε", ["last purchase"] = "τελευταία αγορά",
        ["spent ≥ {0} €"] = "αγορές ≥ {0} €",
        ["{0} contact(s) · first {1} shown"] = "{0} επαφές · εμφανίζονται οι πρώτες {1}",
        ["Filtered contacts:"] = "Επαφές με φίλτρο:",
        ["use «Send SMS to all matching…» in Contacts"] =
            "επιλέξτε «SMS σε όλους όσους ταιριάζουν…» στις Επαφές",
        ["Choose the recipients in Contacts, then «Send SMS to all matching…»."] =
            "Επιλέξτε τους παραλήπτες στις Επαφές και πατήστε «SMS σε όλους όσους ταιριάζουν…».",
        ["Send to {0} contacts matching: {1}\n({2} SMS each, about {3} min at the modem's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?"] =
            "Αποστολή σε {0} επαφές με φίλτρο: {1}\n({2} SMS η καθεμία, περίπου {3} λεπτά με τον ρυθμό του modem).\n\n{4}\n\nΗ αποστολή δεν αναιρείται. Συνέχεια;",
        ["Filter"] = "Φίλτρο",
        ["No contacts match the filter."] = "Καμία επαφή δεν ταιριάζει στο φίλτρο.",
        ["{0} contacts · {1}"] = "{0} επαφές · {1}",
        ["Read {0} customers and found {1} distinct mobiles (69…).\n{2} new, {3} updated"] =
            "Διαβάστηκαν {0} πελάτες και βρέθηκαν {1} διαφορετικά κινητά (69…).\n{2} νέα, {3} ενημερώθηκαν",
        ["{0} purchase-history rows."] = "{0} γραμμές ιστορικού αγορών.",
        ["Read all customers and their purchases from the ERP now (takes a few minutes)? New mobiles are added and details are updated."] =
            "Ανάγνωση όλων των πελατών και των αγορών τους από το ERP τώρα (διαρκεί λίγα λεπτά); Τα νέα κινητά προστίθενται και τα στοιχεία ενημερώνονται.",
        ["Last"] = "Τελευταία", ["First"] = "Πρώτη", ["Family"] = "Οικογένεια", ["Sub-family"] = "Ομάδα",
        ["Brand"] = "Προμηθευτής", ["Range"] = "Υποκατηγορία",
        ["Store"] = "Κατάστημα", ["Shown: {0} of {1}   ·   Selected: {2}"] = "Εμφανίζονται: {0} από {1}   ·   Επιλεγμένες: {2}",
        ["Server (IP or URL):"] = "Διακομιστής (IP ή URL):",
        ["(All)"] = "(Όλα)", ["{0} selected"] = "{0} επιλογές", ["(Select all)"] = "(Επιλογή όλων)", ["Clear filter"] = "Καθαρισμός",
        ["Page"] = "Σελίδα", ["of {0}"] = "από {0}", ["Per page:"] = "Ανά σελίδα:",
        ["Shown: {0}–{1} of {2}   ·   Selected: {3}"] = "Εμφανίζονται: {0}–{1} από {2}   ·   Επιλεγμένες: {3}",

        // Customer detail
        ["Receipts"] = "Παραστατικά", ["Amount €"] = "Ποσό €",
        ["{0} purchases, {1} € in total, first {2}, last {3}"] =
            "{0} αγορές, σύνολο {1} €, πρώτη {2}, τελευταία {3}",
        ["GDPR form signed {0}"] = "έντυπο GDPR υπογράφηκε {0}",
        ["Send SMS…"] = "Αποστολή SMS…",

        // Validation messages
        ["Not a valid Greek mobile (69…)."] = "Δεν είναι έγκυρο ελληνικό κινητό (69…).",
        ["Message is empty."] = "Το μήνυμα είναι κενό.",
        ["No recipients."] = "Δεν υπάρχουν παραλήπτες.",
        ["An import is already running."] = "Εκτελείται ήδη εισαγωγή επαφών.",
        ["The server rejected the API key (Settings)."] = "Ο διακομιστής απέρριψε το κλειδί API (Ρυθμίσεις).",

        // Send tab: recipient source and email
        ["Send SMS / email"] = "Αποστολή SMS / email", ["Send as:"] = "Αποστολή ως:",
        ["From:"] = "Από:", ["Subject:"] = "Θέμα:",
        ["Attachments:"] = "Συνημμένα:", ["Attach files…"] = "Επισύναψη αρχείων…",
        ["Attach files"] = "Επισύναψη αρχείων", ["Remove"] = "Αφαίρεση",
        ["the subject the recipients see"] = "το θέμα που βλέπουν οι παραλήπτες",
        ["One email:"] = "Ένα email:", ["Email is not set up on the server yet: "] =
            "Το email δεν έχει ρυθμιστεί ακόμη στον διακομιστή: ",
        ["drop files here or use «Attach files…» · up to {0} in all"] =
            "σύρετε αρχεία εδώ ή πατήστε «Επισύναψη αρχείων…» · έως {0} συνολικά",
        ["{0} file(s), {1} of {2}"] = "{0} αρχεία, {1} από {2}",
        ["Email · one message per address"] = "Email · ένα μήνυμα ανά διεύθυνση",
        ["Type a subject first."] = "Γράψτε πρώτα το θέμα.", ["Write the message first."] = "Γράψτε πρώτα το μήνυμα.",
        ["The attachments and pictures come to {0}; an email can carry up to {1}. Remove some, or share large files as a OneDrive/SharePoint link."] =
            "Τα συνημμένα και οι εικόνες είναι {0}· ένα email μπορεί να έχει έως {1}. Αφαιρέστε κάποια ή στείλτε τα μεγάλα αρχεία ως σύνδεσμο OneDrive/SharePoint.",
        ["Attachments: {0}"] = "Συνημμένα: {0}",
        ["Enter an email address."] = "Γράψτε μια έγκυρη διεύθυνση email.",
        ["Send this email to {0}?\n\nSubject: {1}"] = "Αποστολή αυτού του email στο {0};\n\nΘέμα: {1}",
        ["Queued. It appears in the Outbox once Microsoft 365 accepts it."] = "Μπήκε στην ουρά. Εμφανίζεται στα Εξερχόμενα μόλις το δεχτεί το Microsoft 365.",
        ["Choose the recipients in Contacts, then «Send to all matching…»."] =
            "Επιλέξτε τους παραλήπτες στις Επαφές και πατήστε «Αποστολή σε όλους όσους ταιριάζουν…».",
        ["{0} email address(es) of the contacts matching: {1}"] = "{0} διευθύνσεις email των επαφών με φίλτρο: {1}",
        ["{0}: up to {1} recipients (members without an email are skipped)"] = "{0}: έως {1} παραλήπτες (όσοι δεν έχουν email παραλείπονται)",
        ["None of these recipients has an email address."] = "Κανείς από αυτούς τους παραλήπτες δεν έχει email.",
        ["Send the email «{0}» to {1}\n(about {2} min: Microsoft 365 takes about 24 emails a minute)."] =
            "Αποστολή του email «{0}» σε {1}\n(περίπου {2} λεπτά: το Microsoft 365 δέχεται περίπου 24 email το λεπτό).",
        ["This cannot be undone once sent. Continue?"] = "Η αποστολή δεν αναιρείται. Συνέχεια;",
        ["Campaign \"{0}\" queued for {1} email address(es). Follow it in the Campaigns tab."] =
            "Η καμπάνια «{0}» μπήκε στην ουρά για {1} διευθύνσεις email. Δείτε την πρόοδο στις Καμπάνιες.",

        // Contacts: email and mobile together
        ["{0} with a mobile, {1} email addresses · {2}"] = "{0} με κινητό, {1} διευθύνσεις email · {2}",
        ["With mobile"] = "Με κινητό", ["With email"] = "Με email", ["Reach:"] = "Επικοινωνία:",
        ["with email"] = "με email", ["with mobile"] = "με κινητό",
        ["Send to all matching…"] = "Αποστολή σε όλους όσους ταιριάζουν…",
        ["use «Send to all matching…» in Contacts"] = "επιλέξτε «Αποστολή σε όλους όσους ταιριάζουν…» στις Επαφές",
        ["Mobile number (69…), empty for an email-only contact:"] = "Κινητό (69…), κενό για επαφή μόνο με email:",
        ["Email (optional):"] = "Email (προαιρετικό):",
        ["Enter a mobile (69…) or an email address."] = "Γράψτε κινητό (69…) ή διεύθυνση email.",
        ["{0} customers without a mobile were added with their email"] = "{0} πελάτες χωρίς κινητό μπήκαν με το email τους",

        // Customers: email and mobile together
        ["Send email…"] = "Αποστολή email…", ["Sent as:"] = "Κανάλι:",

        // Do-not-email list
        ["Email unsubscribes…"] = "Διαγραφές email…", ["Email unsubscribes"] = "Διαγραφές email",
        ["Add address…"] = "Προσθήκη διεύθυνσης…", ["Remove (allow email again)"] = "Αφαίρεση (να ξαναλαμβάνει email)",
        ["Email address:"] = "Διεύθυνση email:", ["Date"] = "Ημερομηνία", ["How"] = "Τρόπος", ["Note"] = "Σημείωση",
        ["replied"] = "απάντηση", ["by hand"] = "χειροκίνητα", ["added in the app"] = "προστέθηκε από την εφαρμογή",
        ["These addresses get no more emails. Replies with «ΔΙΑΓΡΑΦΗ» to the sender address are added here automatically within a few minutes."] =
            "Αυτές οι διευθύνσεις δεν λαμβάνουν πια email. Όσοι απαντούν «ΔΙΑΓΡΑΦΗ» στη διεύθυνση αποστολής προστίθενται εδώ αυτόματα μέσα σε λίγα λεπτά.",
        ["Allow emails to {0} again? Only do this if the customer asked for it."] =
            "Να ξαναλαμβάνει email το {0}; Κάντε το μόνο αν το ζήτησε ο πελάτης.",
        ["Remove {0}? The address will receive campaign emails again."] = "Αφαίρεση του {0}; Η διεύθυνση θα λαμβάνει ξανά email καμπανιών.",
        ["Select one row first."] = "Επιλέξτε πρώτα μία γραμμή.",
        ["Unsubscribed from email"] = "Έχει ζητήσει διαγραφή από τα email",
        ["This address asked not to receive emails (do-not-email list)."] =
            "Αυτή η διεύθυνση έχει ζητήσει να μη λαμβάνει email (λίστα διαγραφών).",
        ["The Microsoft 365 app (tenant, client_id, client_secret) is not set up yet."] =
            "η εφαρμογή Microsoft 365 (tenant, client_id, client_secret) δεν έχει ρυθμιστεί ακόμη.",
        ["No sender address (from=) in the email settings."] = "δεν υπάρχει διεύθυνση αποστολέα (from=) στις ρυθμίσεις email.",
        ["The email editor could not start. It needs Microsoft Edge WebView2 Runtime (included in Windows 10/11; download it from Microsoft if it is missing)."] =
            "Ο επεξεργαστής email δεν ξεκίνησε. Χρειάζεται το Microsoft Edge WebView2 Runtime (υπάρχει στα Windows 10/11· αν λείπει, κατεβάστε το από τη Microsoft).",
        ["Not a valid email address."] = "Δεν είναι έγκυρη διεύθυνση email.",
        ["The email has no subject."] = "Το email δεν έχει θέμα.",
        ["The email is empty."] = "Το email είναι κενό.",
        ["No recipients with an email address."] = "Δεν υπάρχουν παραλήπτες με email.",

        // Recipient lists from an Excel file
        ["Excel file:"] = "Αρχείο Excel:", ["no file chosen"] = "δεν έχει επιλεγεί αρχείο", ["Open Excel…"] = "Άνοιγμα Excel…",
        ["Download template…"] = "Λήψη προτύπου…",
        ["   ·   no file chosen"] = "   ·   δεν έχει επιλεγεί αρχείο", ["   ·   {0} recipients"] = "   ·   {0} παραλήπτες",
        ["Open recipient list"] = "Άνοιγμα λίστας παραληπτών",
        ["Could not read the file: {0}"] = "Δεν ήταν δυνατή η ανάγνωση του αρχείου: {0}",
        ["{0}: {1} mobiles, {2} emails"] = "{0}: {1} κινητά, {2} email",
        ["{0} row(s) with problems"] = "{0} γραμμές με προβλήματα",
        ["Read «{0}»: {1} recipients ({2} with a mobile, {3} with an email)."] =
            "Διαβάστηκε το «{0}»: {1} παραλήπτες ({2} με κινητό, {3} με email).",
        ["{0} repeated row(s) were skipped."] = "Παραλείφθηκαν {0} επαναλαμβανόμενες γραμμές.",
        ["Problems:"] = "Προβλήματα:",
        ["… and {0} more"] = "… και άλλες {0}",
        ["The list is used for this send only; it is not added to the contacts."] =
            "Η λίστα χρησιμοποιείται μόνο για αυτή την αποστολή· δεν προστίθεται στις επαφές.",
        ["Recipients"] = "Παραλήπτες",
        ["The template was saved to\n{0}\n\nOpen it now in Excel?"] =
            "Το πρότυπο αποθηκεύτηκε στο\n{0}\n\nΝα ανοίξει τώρα στο Excel;",
        ["Open the Excel file with the recipients first."] = "Ανοίξτε πρώτα το αρχείο Excel με τους παραλήπτες.",
        ["{0} email address(es) from the file «{1}»"] = "{0} διευθύνσεις email από το αρχείο «{1}»",
        ["None of the rows in the file has a mobile."] = "Καμία γραμμή του αρχείου δεν έχει κινητό.",
        ["Send to {0} mobiles from the file «{1}»\n({2} SMS each, about {3} min at the modem's rate).\n\n{4}\n\nThis cannot be undone once sent. Continue?"] =
            "Αποστολή σε {0} κινητά από το αρχείο «{1}»\n({2} SMS το καθένα, περίπου {3} λεπτά με τον ρυθμό του modem).\n\n{4}\n\nΜετά την αποστολή δεν γίνεται αναίρεση. Συνέχεια;",
        ["All addresses in the list are on the do-not-email list."] = "Όλες οι διευθύνσεις της λίστας είναι στη λίστα διαγραφών email.",
        ["«{0}» is not a Greek mobile (69…)"] = "το «{0}» δεν είναι ελληνικό κινητό (69…)",
        ["«{0}» is not an email address"] = "το «{0}» δεν είναι διεύθυνση email",
        ["Row {0}: {1}"] = "Γραμμή {0}: {1}", ["no mobile or email"] = "χωρίς κινητό ή email",
        ["Row {0}: {1} (the rest of the row is used)"] = "Γραμμή {0}: {1} (το υπόλοιπο της γραμμής χρησιμοποιείται)",
        ["Instructions"] = "Οδηγίες",
        ["How to fill in the recipient list"] = "Πώς συμπληρώνεται η λίστα παραληπτών",
        ["1. Fill in the «Recipients» sheet: one person per row, from row 2. Do not change the headings in row 1."] =
            "1. Συμπληρώστε το φύλλο «Παραλήπτες»: ένα άτομο ανά γραμμή, από τη γραμμή 2. Μην αλλάξετε τις επικεφαλίδες της γραμμής 1.",
        ["2. Name: optional; shown in the Outbox and the campaign."] = "2. Όνομα: προαιρετικό· φαίνεται στα Εξερχόμενα και στην καμπάνια.",
        ["3. Mobile: Greek mobile, 10 digits starting with 69 (e.g. 6912345678). Spaces, dashes and +30 are allowed."] =
            "3. Κινητό: ελληνικό κινητό, 10 ψηφία που αρχίζουν από 69 (π.χ. 6912345678). Επιτρέπονται κενά, παύλες και +30.",
        ["4. Email: one address per row."] = "4. Email: μία διεύθυνση ανά γραμμή.",
        ["5. Each row needs a mobile (for SMS) or an email (for email), or both."] =
            "5. Κάθε γραμμή χρειάζεται κινητό (για SMS) ή email (για email), ή και τα δύο.",
        ["6. Save the file and open it in the app: «Send SMS / email» tab → «Excel file» → «Open Excel…»."] =
            "6. Αποθηκεύστε το αρχείο και ανοίξτε το στην εφαρμογή: καρτέλα «Αποστολή SMS / email» → «Αρχείο Excel» → «Άνοιγμα Excel…».",
        ["The list is used for one send only: the people are not added to the contacts."] =
            "Η λίστα χρησιμοποιείται για μία μόνο αποστολή: τα άτομα δεν προστίθενται στις επαφές.",
        ["Send only to people who have agreed to receive your messages. Addresses on the do-not-email list are skipped automatically."] =
            "Στείλτε μόνο σε όσους έχουν συμφωνήσει να λαμβάνουν τα μηνύματά σας. Οι διευθύνσεις της λίστας διαγραφών παραλείπονται αυτόματα.",

        // Email templates
        ["Template:"] = "Πρότυπο:", ["Open template…"] = "Άνοιγμα προτύπου…", ["Save as template…"] = "Αποθήκευση ως πρότυπο…",
        ["Import Word…"] = "Εισαγωγή Word…", ["Email templates"] = "Πρότυπα email",
        ["Subject"] = "Θέμα", ["Attachments"] = "Συνημμένα", ["Size"] = "Μέγεθος", ["Saved"] = "Αποθήκευση",
        ["Saved emails, shared by all users. Double-click one (or «Use template») to fill in the subject, the message and the attachments."] =
            "Αποθηκευμένα email, κοινά για όλους τους χρήστες. Διπλό κλικ σε ένα (ή «Χρήση προτύπου») συμπληρώνει το θέμα, το μήνυμα και τα συνημμένα.",
        ["Use template"] = "Χρήση προτύπου", ["Delete template"] = "Διαγραφή προτύπου",
        ["Delete the template «{0}»? This cannot be undone."] = "Διαγραφή του προτύπου «{0}»; Δεν γίνεται αναίρεση.",
        ["No templates yet. Write an email and press «Save as template…»."] =
            "Δεν υπάρχουν ακόμη πρότυπα. Γράψτε ένα email και πατήστε «Αποθήκευση ως πρότυπο…».",
        ["Replace the subject, the message and the attachments with the template «{0}»?"] =
            "Να αντικατασταθούν το θέμα, το μήνυμα και τα συνημμένα με το πρότυπο «{0}»;",
        ["from the template «{0}»"] = "από το πρότυπο «{0}»",
        ["Save as template"] = "Αποθήκευση ως πρότυπο", ["Template name:"] = "Όνομα προτύπου:",
        ["A template named «{0}» already exists. Replace it with this email?"] =
            "Υπάρχει ήδη πρότυπο με το όνομα «{0}». Να αντικατασταθεί με αυτό το email;",
        ["The template is too large ({0}). Remove some attachments or images."] =
            "Το πρότυπο είναι πολύ μεγάλο ({0}). Αφαιρέστε κάποια συνημμένα ή εικόνες.",
        ["saved as the template «{0}»"] = "αποθηκεύτηκε ως πρότυπο «{0}»",
        ["Word document"] = "Έγγραφο Word", ["Import Word document"] = "Εισαγωγή εγγράφου Word",
        ["Replace the message in the editor with the Word document?"] =
            "Να αντικατασταθεί το μήνυμα του επεξεργαστή με το έγγραφο Word;",
        ["The document is empty."] = "Το έγγραφο είναι κενό.",
        ["from the Word file «{0}»"] = "από το αρχείο Word «{0}»",
        ["The document's pictures make the message {0}; an email can carry up to {1}. Use smaller pictures (in Word: Compress Pictures) and import it again."] =
            "Με τις εικόνες του εγγράφου το μήνυμα είναι {0}· ένα email χωράει έως {1}. Χρησιμοποιήστε μικρότερες εικόνες (στο Word: Συμπίεση εικόνων) και εισαγάγετε το ξανά.",

        // Updates
        ["New version {0} – install…"] = "Νέα έκδοση {0} – εγκατάσταση…",
        ["MiteRa {0} is available"] = "MiteRa {0}: νέα έκδοση διαθέσιμη",
        ["Click «New version» at the top of the window to download and install it."] =
            "Πατήστε «Νέα έκδοση» στο πάνω μέρος του παραθύρου για λήψη και εγκατάσταση.",
        ["Install MiteRa {0}? (this PC has {1})\n\nThe installer ({2}) is downloaded from the server, then the app closes and the setup starts. Your settings are kept."] =
            "Εγκατάσταση του MiteRa {0}; (σε αυτόν τον υπολογιστή: {1})\n\nΤο πρόγραμμα εγκατάστασης ({2}) κατεβαίνει από τον διακομιστή, η εφαρμογή κλείνει και ξεκινά η εγκατάσταση. Οι ρυθμίσεις σας διατηρούνται.",
        ["Downloading… {0}%"] = "Λήψη… {0}%",

        // Template and update messages
        ["Give the template a name."] = "Δώστε όνομα στο πρότυπο.", ["The template name is too long."] = "Το όνομα του προτύπου είναι πολύ μεγάλο.",
        ["The server has no desktop installer."] = "Ο διακομιστής δεν έχει πρόγραμμα εγκατάστασης.",
        ["An attachment could not be read."] = "Δεν ήταν δυνατή η ανάγνωση ενός συνημμένου.",
        ["action:email.template"] = "Πρότυπο email", ["action:desktop.update"] = "Λήψη νέας έκδοσης",

        // SMS templates
        ["SMS templates"] = "Πρότυπα SMS",
        ["Saved SMS texts, shared by all users. Double-click one (or «Use template») to put it in the message."] =
            "Αποθηκευμένα κείμενα SMS, κοινά για όλους τους χρήστες. Διπλό κλικ σε ένα (ή «Χρήση προτύπου») το βάζει στο μήνυμα.",
        ["No templates yet. Write a message and press «Save as template…»."] =
            "Δεν υπάρχουν ακόμη πρότυπα. Γράψτε ένα μήνυμα και πατήστε «Αποθήκευση ως πρότυπο…».",
        ["Replace the message with the template «{0}»?"] = "Να αντικατασταθεί το μήνυμα με το πρότυπο «{0}»;",
        ["A template named «{0}» already exists. Replace it with this message?"] =
            "Υπάρχει ήδη πρότυπο με το όνομα «{0}». Να αντικατασταθεί με αυτό το μήνυμα;",
        ["action:sms.template"] = "Πρότυπο SMS",

        // Account balance
        ["Balance €"] = "Υπόλοιπο €", ["Balance"] = "Υπόλοιπο", ["Balance at least €:"] = "Υπόλοιπο τουλάχιστον €:",
        ["balance ≥ {0} €"] = "υπόλοιπο ≥ {0} €", ["balance {0} €"] = "υπόλοιπο {0} €",

        // Per-customer variables in a message
        ["Customer field ▾"] = "Πεδίο πελάτη ▾",
        ["What are customer fields?"] = "Τι είναι τα πεδία πελάτη;",
        ["Customer fields are filled in for each recipient when the message is sent: {Όνομα} becomes the customer's name, {Υπόλοιπο} the current balance (e.g. 1.234,56 €), {Τελευταία αγορά} the date of the last purchase, and so on. They work in SMS, in the email subject and message, and in templates. A field the customer does not have stays empty; for numbers or addresses that are not in the contacts only {Όνομα} (from an Excel list) and the number or address are known."] =
            "Τα πεδία πελάτη συμπληρώνονται για κάθε παραλήπτη τη στιγμή της αποστολής: το {Όνομα} γίνεται το όνομα του πελάτη, το {Υπόλοιπο} το τρέχον υπόλοιπό του (π.χ. 1.234,56 €), η {Τελευταία αγορά} η ημερομηνία της τελευταίας αγοράς κ.ο.κ. Λειτουργούν στα SMS, στο θέμα και στο κείμενο των email και στα πρότυπα. Ένα πεδίο που ο πελάτης δεν έχει μένει κενό· για αριθμούς ή διευθύνσεις που δεν είναι στις επαφές είναι γνωστά μόνο το {Όνομα} (από λίστα Excel) και ο αριθμός ή η διεύθυνση.",
        ["   ·   with customer fields: the length changes per recipient"] =
            "   ·   με πεδία πελάτη: το μήκος αλλάζει ανά παραλήπτη",

        // Customer detail: message history, preview, test
        ["Direction"] = "Κατεύθυνση", ["Channel"] = "Κανάλι", ["received"] = "εισερχόμενο", ["sent"] = "στάλθηκε",
        ["Copy code"] = "Αντιγραφή κωδικού", ["Show the email in the browser"] = "Προβολή του email στον browser",
        ["(the body of this email was not kept)"] = "(το κείμενο αυτού του email δεν έχει κρατηθεί)",
        ["Messages of {0}"] = "Μηνύματα: {0}", ["View…"] = "Προβολή…",
        ["Messages…"] = "Μηνύματα…",
        ["Test…"] = "Δοκιμή…",
        ["No SMS or email has been sent to this customer yet."] = "Δεν έχει σταλεί ακόμη SMS ή email σε αυτόν τον πελάτη.",
        ["Double-click a message to see it exactly as it was sent."] = "Διπλό κλικ σε ένα μήνυμα το δείχνει ακριβώς όπως στάλθηκε.",
        ["Test the message"] = "Δοκιμή του μηνύματος",
        ["Choose a customer: the message is shown with that customer's fields filled in, and you can send it to your own mobile or email to see it as the customer will."] =
            "Επιλέξτε έναν πελάτη: το μήνυμα εμφανίζεται με τα πεδία του συμπληρωμένα και μπορείτε να το στείλετε στο δικό σας κινητό ή email, για να το δείτε όπως θα το δει ο πελάτης.",
        ["Find"] = "Αναζήτηση", ["Customer:"] = "Πελάτης:", ["Preview"] = "Προεπισκόπηση",
        ["Preview for {0}"] = "Προεπισκόπηση για: {0}", ["your email address"] = "η δική σας διεύθυνση email",
        ["your mobile (69…)"] = "το δικό σας κινητό (69…)", ["Send test"] = "Αποστολή δοκιμής",
        ["Send to:"] = "Αποστολή σε:", ["Choose a customer first."] = "Επιλέξτε πρώτα έναν πελάτη.",
        ["Test – {0}"] = "Δοκιμή – {0}",
        ["Enter a Greek mobile (69…)."] = "Γράψτε ένα ελληνικό κινητό (69…).",
        ["The test was sent to {0}, with the fields of {1}. It appears in the Outbox."] =
            "Η δοκιμή στάλθηκε στο {0}, με τα πεδία του πελάτη {1}. Φαίνεται στα Εξερχόμενα.",

        // Gateway and email settings
        ["SMS modem"] = "Modem SMS", ["SMS modem…"] = "Modem SMS…", ["Sender email"] = "Email αποστολέα", ["Sender email…"] = "Email αποστολέα…",
        ["What is needed:"] = "Τι χρειάζεται:",
        ["• A Teltonika modem (e.g. TRB140) with a SIM card that has no PIN and an SMS plan."] =
            "• Modem Teltonika (π.χ. TRB140) με κάρτα SIM χωρίς PIN και με πακέτο SMS.",
        ["• On the modem (RutOS 7): System → Administration → User settings, a user for the apps whose group may use only the SMS messages (the REST API)."] =
            "• Στο modem (RutOS 7): System → Administration → User settings, ένας χρήστης για τις εφαρμογές, σε ομάδα που επιτρέπει μόνο τα SMS (REST API).",
        ["• The server must reach the modem's address (same network or VPN)."] = "• Ο διακομιστής να βλέπει τη διεύθυνση του modem (στο ίδιο δίκτυο ή μέσω VPN).",
        ["• The same user name and password are entered here. The server keeps them; they are never shown again."] =
            "• Το ίδιο όνομα χρήστη και ο κωδικός συμπληρώνονται εδώ. Τα κρατά ο διακομιστής· δεν εμφανίζονται ξανά.",
        ["saved (leave empty to keep it)"] = "αποθηκευμένος (αφήστε κενό για να μείνει)",
        ["Modem address (IP):"] = "Διεύθυνση modem (IP):", ["User name:"] = "Όνομα χρήστη:",
        ["Password:"] = "Κωδικός:", ["Save and test"] = "Αποθήκευση και δοκιμή",
        ["Send with:"] = "Αποστολή μέσω:", ["Sender address:"] = "Διεύθυνση αποστολέα:",
        ["Sender name:"] = "Όνομα αποστολέα:", ["Company (unsubscribe line):"] = "Εταιρεία (γραμμή διαγραφής):",
        ["Keep a copy in Sent Items"] = "Αντίγραφο στα Απεσταλμένα",
        ["Tenant ID:"] = "Tenant ID:", ["Client ID:"] = "Client ID:", ["Client secret:"] = "Client secret:",
        ["SMTP server:"] = "Διακομιστής SMTP:",
        ["Port:"] = "Θύρα:",
        ["What is needed for Microsoft 365:"] = "Τι χρειάζεται για το Microsoft 365:",
        ["• A mailbox for the campaigns, e.g. a shared mailbox newsletter@your-company.gr."] =
            "• Ένα γραμματοκιβώτιο για τις καμπάνιες, π.χ. κοινόχρηστο newsletter@εταιρεία.gr.",
        ["• An app in Microsoft Entra with the Mail.Send permission (and Mail.ReadWrite, to read replies and «ΔΙΑΓΡΑΦΗ»), limited to that mailbox only."] =
            "• Μια εφαρμογή στο Microsoft Entra με το δικαίωμα Mail.Send (και Mail.ReadWrite, για τις απαντήσεις και τις «ΔΙΑΓΡΑΦΗ»), περιορισμένη μόνο σε αυτό το γραμματοκιβώτιο.",
        ["• Its Tenant ID, Client ID and a Client secret, entered here. SYRALIO sets these up with a script run by a Microsoft 365 administrator."] =
            "• Το Tenant ID, το Client ID και ένα Client secret της, που συμπληρώνονται εδώ. Η SYRALIO τα ρυθμίζει με script που τρέχει ένας διαχειριστής του Microsoft 365.",
        ["What is needed for SMTP:"] = "Τι χρειάζεται για SMTP:",
        ["• An email account with SMTP: server, port (587 with TLS or 465), user name and password."] = "• Ένας λογαριασμός email με SMTP: διακομιστής, θύρα (587 με TLS ή 465), όνομα χρήστη και κωδικός.",
        ["• A provider that allows bulk sending. With SMTP the replies and «ΔΙΑΓΡΑΦΗ» are not read automatically."] =
            "• Πάροχος που επιτρέπει μαζικές αποστολές. Με SMTP οι απαντήσεις και οι «ΔΙΑΓΡΑΦΗ» δεν διαβάζονται αυτόματα.",
        ["Send test email"] = "Αποστολή δοκιμαστικού", ["Test to:"] = "Δοκιμή σε:",
        ["The email settings were saved on the server."] = "Οι ρυθμίσεις email αποθηκεύτηκαν στον διακομιστή.",
        ["Give the modem address."] = "Δώστε τη διεύθυνση του modem.",
        ["Give a valid sender address."] = "Δώστε μια σωστή διεύθυνση αποστολέα.",
        ["Choose Microsoft 365 or SMTP."] = "Επιλέξτε Microsoft 365 ή SMTP.",
        ["The contact was not found."] = "Η επαφή δεν βρέθηκε.",
        ["action:settings.gateway"] = "Ρυθμίσεις modem", ["action:settings.email"] = "Ρυθμίσεις email",
    };
}
