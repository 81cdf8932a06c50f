/* The term tree: a tree (jquery.fancytree, laid out as dynatree/jquery.dynatree.js) drawn from
 * GraspAjax's page methods; a node's children are loaded when it is opened.
 * The answers are the tree nodes of Grasp.ServiceLibrary.Data.Dynatree (title, isFolder, isLazy,
 * addClass, children and termStoreGuid, termGroupGuid, termSetGuid or termGuid, uri). */
var GRASP = GRASP || {};
GRASP.termTree = (function ($) {
    var EMPTY = '00000000-0000-0000-0000-000000000000';
    var ajaxUrl = '/_layouts/GraspServiceApplication/GraspAjax.aspx/';

    // Calls a page method of GraspAjax; the promise gets its answer (d), parsed when it is JSON,
    // or fails with the error's message.
    function call(method, params) {
        return $.ajax({
            type: 'POST',
            url: ajaxUrl + method,
            data: JSON.stringify(params || {}),
            contentType: 'application/json; charset=utf-8',
            dataType: 'json'
        }).then(function (answer) {
            var d = answer.d;
            if (typeof d === 'string' && /^[\[{]/.test(d)) d = JSON.parse(d);
            return d;
        }, function (xhr) {
            try { return JSON.parse(xhr.responseText).Message; } catch (e) { return xhr.status + ' ' + xhr.statusText; }
        });
    }

    // A tree node of GraspAjax as a fancytree node.
    function node(n) {
        var children = $.map(n.children || [], node);
        return {
            title: n.title,
            folder: n.isFolder,
            lazy: n.isLazy && children.length === 0,
            children: children.length ? children : undefined,
            extraClasses: n.addClass,
            data: { termGroupGuid: n.termGroupGuid, termSetGuid: n.termSetGuid, termGuid: n.termGuid, uri: n.uri }
        };
    }

    // The fancytree nodes below a term store node of GraspAjax.
    function nodes(root) {
        return $.map(root.children || [], node);
    }

    // The same for an answer still to come (a promise); it fails with GraspAjax's error.
    function load(answer) {
        return answer.then(function (root) {
            return root && root.error ? $.Deferred().reject(root.error) : nodes(root);
        });
    }

    // The groups of a store, or one group or term set with its root terms; with a term name, the
    // terms of that name (getTermTreeRoot).
    function root(termStoreId, groupId, termSetId, term) {
        return call('getTermTreeRoot', { termStoreId: termStoreId, groupId: groupId || EMPTY, termSetId: termSetId || EMPTY, term: term || '' });
    }

    // A term set, or the children of a term when termId is given (getTermTreeRootWithoutGroup).
    function rootWithoutGroup(termStoreId, termSetId, termId) {
        return call('getTermTreeRootWithoutGroup', { termStoreId: termStoreId, termSetId: termSetId, termId: termId || EMPTY });
    }

    // The term's group and term set with the root terms, opened down to the term (expandTermByPath).
    function path(termStoreId, termSetId, termId) {
        return call('expandTermByPath', {
            termStoreId: termStoreId, termSetId: termSetId || EMPTY, termId: termId,
            expandRootTerms: 'true', showTermset: 'true', showGroup: 'true'
        });
    }

    // The children of a term set or term (getTermTreeChildren).
    function children(termStoreId, data) {
        return call('getTermTreeChildren', {
            termStoreId: termStoreId,
            termSetId: data.termGuid ? EMPTY : data.termSetGuid,
            termId: data.termGuid || EMPTY
        }).then(function (parent) { return $.map(parent.children || [], node); });
    }

    // Draws the tree into the element and returns it. options: termStoreId; root, an answer of
    // root, rootWithoutGroup, path or a search; termId, the term to show as active; pick(node), run
    // when a node is double-clicked; click(node), when a node's title is clicked.
    function create(element, options) {
        $(element).fancytree({
            source: load(options.root),
            termStoreId: options.termStoreId,
            lazyLoad: function (event, data) {
                data.result = children(data.tree.options.termStoreId, data.node.data);
            },
            init: function (event, data) {
                if (!options.termId) return;
                data.tree.visit(function (n) {
                    if (n.data.termGuid === options.termId) { n.setActive(); return false; }
                });
            },
            click: function (event, data) {
                if (options.click && data.targetType === 'title') options.click(data.node);
            },
            dblclick: function (event, data) {
                if (options.pick) options.pick(data.node);
                return false;
            }
        });
        return $.ui.fancytree.getTree(element);
    }

    // The basket (a select) of a dialog that picks terms: add(node) puts a picked term in once, a
    // double click takes one out; ok() ends SharePoint's dialog with the terms as "name|id;name|id",
    // cancel() ends it cancelled.
    function basket(select) {
        function close(value) {
            var frame = window.frameElement;
            if (!frame || !frame.commitPopup) return;
            if (value === null) frame.cancelPopUp(); else frame.commitPopup(value);
        }
        select.dblclick(function () { select.find('option:selected').remove(); });
        return {
            add: function (node) {
                var id = node.data.termGuid;
                if (id && !select.find('option[value="' + id + '"]').length) select.append($('<option>').val(id).text(node.title));
            },
            ok: function () { close(select.find('option').map(function () { return $(this).text() + '|' + this.value; }).get().join(';')); },
            cancel: function () { close(null); }
        };
    }

    return { EMPTY: EMPTY, call: call, nodes: nodes, load: load, root: root, rootWithoutGroup: rootWithoutGroup, path: path, create: create, basket: basket };
})(jQuery);

/* The term tree web part (TermTreeViewUserControl.ascx): each part's tree is drawn from its hidden
 * fields: the term store, group and term set, and a term (its id opens the tree down to it, a name
 * shows the terms of that name). A term that was picked is shown opened and active. A click on a
 * term writes its id into grasp_term_tree_view_guid and posts the page back when
 * grasp_term_tree_dopostback says "true", so that the part passes the term to connected parts.
 * Terms have tooltips (term_tooltip.js); the search box searches the store (searchTermTree). */
jQuery(function ($) {
    var T = GRASP.termTree, GUID = /^[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}$/i;
    $('.grasp_term_tree_webpart').each(function () {
        var part = $(this), tree = part.find('.grasp_term_tree'), message = part.find('.grasp_message');
        function field(name) { return part.find('input[id$="' + name + '"]'); }
        var store = field('grasp_term_tree_termstore').val(), group = field('grasp_term_tree_group').val(),
            set = field('grasp_term_tree_termset').val(), term = field('grasp_term_tree_term').val(),
            css = field('grasp_term_tree_css').val();
        var termId = field('grasp_term_tree_view_guid').val() || (GUID.test(term) ? term : '');
        if ($.trim(css)) tree.css($.parseJSON(css));

        function pick(node) {
            if (!node.data.termGuid) return;
            field('grasp_term_tree_view_guid').val(node.data.termGuid);
            if (field('grasp_term_tree_dopostback').val() === 'true') {
                if (window.__doPostBack) __doPostBack('', ''); else part.closest('form').submit();
            }
        }

        function draw(answer) {
            if (tree.children().length) tree.fancytree('destroy');
            message.text('');
            T.load(answer).fail(function (error) { message.text(error); });
            T.create(tree[0], { termStoreId: store, root: answer, termId: termId, click: pick });
            if (GRASP.termTooltip) GRASP.termTooltip.attach(tree, store);
        }

        draw(termId ? T.path(store, set, termId) : T.root(store, group, set, term));
        part.find('.grasp_term_tree_search_button').click(function () {
            var text = $.trim(part.find('.grasp_term_tree_searchterm').val());
            if (!text) return draw(T.root(store, group, set, GUID.test(term) ? '' : term));
            draw(T.call('searchTermTree', { termStoreId: store, groupId: group, termSetId: set, term: GUID.test(term) ? '' : (term || ''), substring: text }));
        });
    });
});
