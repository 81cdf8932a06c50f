/* TermStoreParentSelectDialog.aspx: picks parent terms for a term into the basket (filled from the
 * dialog's terms parameter) and hands them back as "label|id;label|id", the same form. */
$(function () {
    var T = GRASP.termTree;
    var basket = $('[id$=tss_basket]');
    var termStoreId = $('[id$=tss_termstoreguid]').val();
    var termId = $('[id$=tss_selectedterm]').val();

    function add(node) {
        var id = node.data.termGuid;
        if (id && !basket.find('option[value="' + id + '"]').length) basket.append($('<option>').val(id).text(node.title));
    }
    // closes SharePoint's dialog: with the terms, or cancelled (null)
    function close(value) {
        var frame = window.frameElement;
        if (!frame || !frame.commitPopup) return;
        if (value === null) frame.cancelPopUp(); else frame.commitPopup(value);
    }

    if (termStoreId && termId) {
        T.create('#grasp_tree', { termStoreId: termStoreId, root: T.path(termStoreId, T.EMPTY, termId), termId: termId, pick: add });
    }
    basket.dblclick(function () { basket.find('option:selected').remove(); });
    $('[id$=tss_dialog_ok_button]').click(function (e) {
        e.preventDefault();
        close(basket.find('option').map(function () { return $(this).text() + '|' + this.value; }).get().join(';'));
    });
    $('[id$=tss_dialog_cancel_button]').click(function (e) { e.preventDefault(); close(null); });
});
