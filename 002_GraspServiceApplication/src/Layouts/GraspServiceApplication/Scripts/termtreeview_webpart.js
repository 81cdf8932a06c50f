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

    // The groups of a store, or one group or term set with its root terms (getTermTreeRoot).
    function root(termStoreId, groupId, termSetId) {
        return call('getTermTreeRoot', { termStoreId: termStoreId, groupId: groupId || EMPTY, termSetId: termSetId || EMPTY, term: '' });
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
    // when a node is double-clicked.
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
            dblclick: function (event, data) {
                if (options.pick) options.pick(data.node);
                return false;
            }
        });
        return $.ui.fancytree.getTree(element);
    }

    return { EMPTY: EMPTY, call: call, nodes: nodes, load: load, root: root, rootWithoutGroup: rootWithoutGroup, path: path, create: create };
})(jQuery);
