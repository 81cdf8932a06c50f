/* TermStoreParentOrChildSelectDialog.aspx (Central Administration): sets a term's parents,
 * children or related terms (the editType parameter) to the terms in the basket through GraspAjax,
 * then hands them back to the term store page as "name|id;name|id". */
$(function () {
    var T = GRASP.termTree, lang = GRASP.lang || {};
    var basket = $('[id$=tss_basket]'), terms = T.basket(basket), message = $('#grasp_message');
    var termStoreId = $('[id$=tss_termstoreguid]').val();
    var termSetId = $('[id$=tss_selectedtermset]').val();
    var termId = $('[id$=tss_selectedterm]').val();
    var edit = {
        parents: { method: 'updateParentTerms', list: 'parentGuidAsList', basket: 'grasp_tps_parent_terms', title: 'grasp_tps_dialog_title' },
        children: { method: 'updateChildTerms', list: 'childGuidAsList', basket: 'grasp_tcs_child_terms', title: 'grasp_tcs_dialog_title' },
        related: { method: 'updateRelatedTerms', list: 'relatedGuidAsList', basket: 'grasp_tps_related_terms', title: 'grasp_trs_dialog_title' }
    }[$.url('?editType')];

    function show(text) { message.text(text || ''); }

    $('[id$=tss_dialog_cancel_button]').click(function (e) { e.preventDefault(); terms.cancel(); });
    if (!termId || !edit) return;
    if (lang[edit.basket]) $('#grasp_basket_title').text(lang[edit.basket]);
    if (lang[edit.title]) document.title = lang[edit.title];

    T.create('#grasp_tree', { termStoreId: termStoreId, root: T.path(termStoreId, termSetId, termId), termId: termId, pick: terms.add });
    $('[id$=tss_dialog_ok_button]').click(function (e) {
        e.preventDefault();
        var params = { termStoreId: termStoreId, termId: termId };
        params[edit.list] = basket.find('option').map(function () { return this.value; }).get().join(';');
        T.call(edit.method, params).then(function (answer) {
            if (answer.success !== 'success') { show(answer.error); return; }
            terms.ok();
        }, show);
    });
});
