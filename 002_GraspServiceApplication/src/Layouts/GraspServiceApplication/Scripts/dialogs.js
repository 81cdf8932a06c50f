/* The Grasp dialogs. Opens them as SharePoint modal dialogs: the term import for an ontology
 * library item (its choice is posted back to DeployOntologyHandler on the list page), the import
 * from a file and the export for the term store. Inside TermStoreImportDialog.aspx it hands the
 * chosen options back when the import button is pressed. */
var GRASP = GRASP || {};
GRASP.dialogs = (function ($) {
    var layouts = '/_layouts/GraspServiceApplication/';

    function lang(key) { return (GRASP.lang && GRASP.lang[key]) || ''; }

    // opens a page of ours as a modal dialog; done(value) runs when it is closed with OK
    function open(page, title, done) {
        SP.UI.ModalDialog.showModalDialog({
            url: layouts + page,
            title: title,
            autoSize: true,
            dialogReturnValueCallback: function (result, value) {
                if (result === SP.UI.DialogResult.OK && done) done(value);
            }
        });
    }

    // closes the dialog this page is shown in: with a value, or cancelled (no value)
    function close(value) {
        var frame = window.frameElement;
        if (!frame || !frame.commitPopup) return;
        if (value === undefined) frame.cancelPopUp(); else frame.commitPopup(value);
    }

    function wait(text) {
        SP.UI.ModalDialog.showWaitScreenWithNoClose(lang('grasp_dialog_please_wait'), text || '');
    }

    // the ontology library item commands, posted back to DeployOntologyHandler
    function loadOntology(itemId, listId) {
        wait();
        __doPostBack('LoadOntologyIntoTriplestore', 'load,' + itemId + ',' + listId);
    }
    function unloadOntology(itemId, listId) {
        wait();
        __doPostBack('UnloadOntologyIntoTriplestore', 'unload,' + itemId + ',' + listId);
    }
    function importTerms(itemId, listId) {
        open('TermStoreImportDialog.aspx?ListId=' + listId + '&ItemId=' + itemId, lang('grasp_dialog_term_import_title'), function (options) {
            wait(lang('grasp_dialog_term_importing'));
            __doPostBack('LoadTermsIntoTriplestore', 'load,' + itemId + ',' + listId + ',' + options);
        });
    }

    // the term store commands
    function importTermsFromFile(termStoreId, groupId) {
        open('TermStoreImportDialogFromFile.aspx?termstoreId=' + termStoreId + '&groupId=' + groupId, lang('grasp_dialog_term_import_title'));
    }
    function exportTerms(termStoreId, groupName, termSetName) {
        open('TermStoreExportDialog.aspx?termstore=' + termStoreId + '&group=' + encodeURIComponent(groupName || '') +
            '&termset=' + encodeURIComponent(termSetName || ''), lang('grasp_dialog_term_export_title'));
    }

    // TermStoreImportDialog.aspx (its ti_init block defines term_load_dialog_IDs): the options as
    // "ignoreConstraints,moveTerms,deleteObsoleteTerms,deleteManuallyCreatedTerms,deleteObsoleteLabels,
    // term store,group", the group being the new group's name, or __createnew__ when none is given
    $(function () {
        if (typeof term_load_dialog_IDs === 'undefined') return;
        var ids = term_load_dialog_IDs;
        $(ids.ts_dialog_import_submitbutton).click(function (e) {
            e.preventDefault();
            if (parseInt($(ids.filesize).val(), 10) > 1024 * 200 && !confirm(lang('grasp_file_too_large') + lang('grasp_proceed'))) return;
            var group = $(ids.termstore_group_dropdown).val();
            if (group === '__createnew__' && $.trim($(ids.termstore_group_name).val()) !== '') group = $.trim($(ids.termstore_group_name).val());
            var options = $.map([ids.igncons_checkbox, ids.moveTerms, ids.deleteObsoleteTerms, ids.deleteManuallyCreatedTerms, ids.deleteObsoleteLabels],
                function (id) { return String($(id).is(':checked')); });
            close(options.concat([$(ids.termstore_dropdown).val(), group]).join(','));
        });
    });

    return {
        open: open, close: close, loadOntology: loadOntology, unloadOntology: unloadOntology, importTerms: importTerms,
        importTermsFromFile: importTermsFromFile, exportTerms: exportTerms
    };
})(jQuery);
