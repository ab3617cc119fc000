/*
 * Overlays a custom XML configuration onto a merge configuration, changing the merge document in
 * place and returning it. The file and dictionary entry points load whichever documents exist and
 * fall back to the side that is present. The XmlDocument overload walks both trees breadth-first
 * through a NodeSet work list. It pairs custom children with merge children by name and position,
 * or by an id attribute (name under configSections, key under appSettings). When a default
 * document is given, custom attribute or leaf values equal to the default do not overwrite the
 * merge value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace Tools
{
  public static class ConfigMerger
  {
    /// <summary>
    /// Returns the custom document alone when the merge file is unnamed or absent, and the merge
    /// document when the custom file is absent. It returns null when both are absent. A null
    /// XmlResolver stops external references in the files from being resolved during loading.
    /// </summary>
    public static XmlDocument Merge(string mergeConfigFile, string customConfigFile, string defaultConfigFile = null)
    {
      XmlDocument customConfig = null;
      XmlDocument mergeConfig = null;
      XmlDocument defaultConfig = null;
      if (!string.IsNullOrWhiteSpace(customConfigFile) && File.Exists(customConfigFile))
      {
        customConfig = new XmlDocument();
        customConfig.XmlResolver = null;
        customConfig.LoadXml(File.ReadAllText(customConfigFile));
      }

      if (string.IsNullOrWhiteSpace(mergeConfigFile) || !File.Exists(mergeConfigFile))
        return customConfig;

      mergeConfig = new XmlDocument();
      mergeConfig.XmlResolver = null;
      mergeConfig.LoadXml(File.ReadAllText(mergeConfigFile));

      if (customConfig == null)
        return mergeConfig;

      if (string.IsNullOrWhiteSpace(defaultConfigFile) || !File.Exists(defaultConfigFile))
        return Merge(mergeConfig, customConfig, null);

      defaultConfig = new XmlDocument();
      defaultConfig.XmlResolver = null;
      defaultConfig.LoadXml(File.ReadAllText(defaultConfigFile));

      return Merge(mergeConfig, customConfig, defaultConfig);
    }

    /// <summary>
    /// Builds the custom side from the dictionary as &lt;configuration&gt;&lt;appSettings&gt;
    /// holding one &lt;add key value/&gt; per entry, escaping XML special characters. For example,
    /// {"a": "x&lt;y"} becomes &lt;add key="a" value="x&amp;lt;y" /&gt;. A null or empty dictionary
    /// counts as having no custom configuration.
    /// </summary>
    public static XmlDocument MergeSettings(string mergeConfigFile, Dictionary<string, string> customSettings, string defaultConfigFile = null)
    {
      XmlDocument customConfig = null;
      XmlDocument mergeConfig = null;
      XmlDocument defaultConfig = null;
      if (customSettings != null && customSettings.Any())
      {
        string customSettingNodeString = string.Join(string.Empty, customSettings.Select(p => string.Format("<add key=\"{0}\" value=\"{1}\" />", System.Security.SecurityElement.Escape(p.Key), System.Security.SecurityElement.Escape(p.Value))));
        string customSetting = string.Format("<configuration><appSettings>{0}</appSettings></configuration>", customSettingNodeString);
        customConfig = new XmlDocument();
        customConfig.LoadXml(customSetting);
      }

      if (string.IsNullOrWhiteSpace(mergeConfigFile) || !File.Exists(mergeConfigFile))
        return customConfig;

      mergeConfig = new XmlDocument();
      mergeConfig.XmlResolver = null;
      mergeConfig.LoadXml(File.ReadAllText(mergeConfigFile));

      if (customConfig == null)
        return mergeConfig;

      if (string.IsNullOrWhiteSpace(defaultConfigFile) || !File.Exists(defaultConfigFile))
        return Merge(mergeConfig, customConfig, null);

      defaultConfig = new XmlDocument();
      defaultConfig.XmlResolver = null;
      defaultConfig.LoadXml(File.ReadAllText(defaultConfigFile));

      return Merge(mergeConfig, customConfig, defaultConfig);
    }

    /// <summary>
    /// The merge document is changed directly and returned. Imported nodes and attributes are
    /// created through result, which is the same document, so they can be inserted into it.
    /// </summary>
    public static XmlDocument Merge(XmlDocument mergeConfig, XmlDocument customConfig, XmlDocument defaultConfig = null)
    {
      if (mergeConfig == null || !mergeConfig.HasChildNodes)
        return customConfig;
      if (customConfig == null || !customConfig.HasChildNodes)
        return mergeConfig;

      XmlDocument result = mergeConfig;

      // The list grows while the loop below runs. Indexing by count processes each queued child
      // pairing after its parent, level by level, with no recursion. Path starts at "/" and gains
      // the name of each element plus "/", for example "/configuration/appSettings/".
      List<NodeSet> nodes = new List<NodeSet>()
        {
            new NodeSet()
            {
                Custom = customConfig,
                Merge = mergeConfig,
                Default = defaultConfig,
                Path = "/"
            }
        };

      for (var i = 0; i < nodes.Count; i++)
      {
        // customGrouping counts how many elements of each name have been seen. The nth custom <x>
        // is therefore paired with the nth merge <x> unless an id attribute applies.
        var node = nodes[i];
        //merge 待merge节点
        Dictionary<string, XmlNode[]> mergeGroups = GetIndexedChildNodesGroups(node.Merge);

        //default default节点
        Dictionary<string, XmlNode[]> defaultGroups = node.Default == null || !node.Default.HasChildNodes
            ? null
            : GetIndexedChildNodesGroups(node.Default);

        //custom 修改节点存储定位数据
        Dictionary<string, int> customGrouping = node.Custom.ChildNodes.OfType<XmlNode>().Select(n => n.Name).Distinct()
            .ToDictionary(n => n, n => 0);

        // Anchor for inserting unmatched custom elements in custom order. Before any anchor
        // exists, the element is prepended to the merge parent; after that, it is inserted after
        // the previous anchor. Example: with custom [A (matched), B (new)], B lands right after
        // the merge A.
        XmlNode lastInsertedNode = null;

        //自定义节点查找合并
        foreach (var customChildNode in node.Custom.ChildNodes.OfType<XmlNode>().Where(n => n.NodeType.Equals(XmlNodeType.Element)))
        {
          //当前节点外层定位索引
          int customIndex = customGrouping[customChildNode.Name]++;

          //获取合并节点
          XmlNode mergeChildNode = GetNodeOrDefaultFromNodesGroups(mergeGroups, customChildNode, node.Path, customIndex);
          if (mergeChildNode == null)
          {
            //匹配不到则复制源节点
            XmlNode importedNode = result.ImportNode(customChildNode, true);
            if (lastInsertedNode == null)
              lastInsertedNode = node.Merge.PrependChild(importedNode);
            else
              lastInsertedNode = lastInsertedNode.ParentNode.InsertAfter(importedNode, lastInsertedNode);
          }
          else
          {
            // A matched merge node becomes the anchor, so later new custom siblings follow it.
            lastInsertedNode = mergeChildNode;

            //default节点
            XmlNode defaultChildNode = GetNodeOrDefaultFromNodesGroups(defaultGroups, customChildNode, node.Path, customIndex);

            #region 合并属性
            // Attributes are matched by name. New custom attributes are inserted in custom order
            // starting at the front. Existing ones are overwritten unless the custom value equals
            // the default. Example: default port="80", merge port="8080", custom port="80" keeps
            // 8080; custom port="90" gives 90.
            if (customChildNode.Attributes != null && customChildNode.Attributes.Count > 0)
            {
              //处理custom节点属性
              IEnumerable<XmlAttribute> defaultAttrs = defaultChildNode == null || defaultChildNode.Attributes == null || defaultChildNode.Attributes.Count == 0
                  ? null : defaultChildNode.Attributes.Cast<XmlAttribute>().ToList();
              IEnumerable<XmlAttribute> mergeAttrs = mergeChildNode.Attributes == null || mergeChildNode.Attributes.Count == 0
                  ? null : mergeChildNode.Attributes.Cast<XmlAttribute>().ToList();
              XmlAttribute lastInsertedAttr = null;
              foreach (XmlAttribute customAttr in customChildNode.Attributes.Cast<XmlAttribute>())
              {
                //匹配合并节点属性
                XmlAttribute mergeAttr = mergeAttrs == null ? null
                    : mergeAttrs.FirstOrDefault(a => a.Name.Equals(customAttr.Name));

                if (mergeAttr == null)
                {
                  //自定义配置新属性，添加
                  mergeAttr = result.CreateAttribute(customAttr.Name);
                  mergeAttr.Value = customAttr.Value;
                  if (lastInsertedAttr == null)
                    lastInsertedAttr = mergeChildNode.Attributes.Prepend(mergeAttr);
                  else
                    lastInsertedAttr = mergeChildNode.Attributes.InsertAfter(mergeAttr, lastInsertedAttr);
                }
                else
                {
                  lastInsertedAttr = mergeAttr;

                  //匹配默认值属性
                  XmlAttribute defaultAttr = defaultAttrs == null ? null
                      : defaultAttrs.FirstOrDefault(a => a.Name.Equals(customAttr.Name));
                  if (defaultAttr == null || defaultAttr.Value != customAttr.Value)
                  {
                    //只有自定义属性不等于默认值时，才进行合并
                    mergeAttr.Value = customAttr.Value;
                  }
                }
              }
            }
            #endregion

            #region 合并值
            // A custom element with element children is queued for a deeper merge instead of
            // replacing the whole merge subtree. A leaf element's content is replaced by the
            // custom InnerXml unless it matches the default's InnerXml.
            if (customChildNode.ChildNodes.Cast<XmlNode>().Any(n => n.NodeType.Equals(XmlNodeType.Element)))
            {
              //存在custom子节点，继续迭代查找
              nodes.Add(new NodeSet()
              {
                Custom = customChildNode,//custom节点
                Merge = mergeChildNode,//merge节点
                Default = defaultChildNode,//默认default
                Path = string.Format("{0}{1}/", node.Path, customChildNode.Name)//路径
              });

            }
            else
            {
              if (defaultChildNode == null
                  || defaultChildNode.InnerXml != customChildNode.InnerXml)
              {
                //custom节点是最后节点，且自定义默认值不同时，自定义节点值
                mergeChildNode.InnerXml = customChildNode.InnerXml;
              }

            }
            #endregion

          }
        }
      }
      // mergeConfig and result are the same object, so this returns the changed merge document.
      return mergeConfig;
    }

    /// <summary>
    /// Groups all child nodes by Name, including text and comment nodes under their "#" names, and
    /// keeps document order within each group so the position matching works.
    /// </summary>
    private static Dictionary<string, XmlNode[]> GetIndexedChildNodesGroups(XmlNode node)
    {
      return node.ChildNodes.Cast<XmlNode>().Select((item, index) => new { item, index })
          .GroupBy(p => p.item.Name)
          .ToDictionary(g => g.Key, g => g.OrderBy(p => p.index).Select(p => p.item).ToArray());
    }

    /// <summary>
    /// Returns the node at that position within its name group, or null when the group is missing
    /// or too short.
    /// </summary>
    private static XmlNode GetNodeOrDefaultFromNodesGroups(Dictionary<string, XmlNode[]> nodes, string name, int index)
    {
      if (nodes != null && nodes.TryGetValue(name, out XmlNode[] xmlNodes) && xmlNodes.Length > index)
      {
        return xmlNodes[index];
      }
      return null;
    }

    /// <summary>
    /// Where GetIdPropByPath gives an id attribute, the merge node carrying the same attribute
    /// value is chosen regardless of position. The result is null when the custom node lacks the
    /// attribute, or when there are zero or several matches, because Single throws and the catch
    /// returns null. The caller then imports the custom node as new. Example: &lt;add
    /// key="Port"/&gt; under "/configuration/appSettings/" matches the merge &lt;add key="Port"&gt;
    /// wherever it sits.
    /// </summary>
    private static XmlNode GetNodeOrDefaultFromNodesGroups(Dictionary<string, XmlNode[]> nodes, XmlNode node, string path, int index)
    {
      if (nodes != null && node != null)
      {
        if (nodes.TryGetValue(node.Name, out XmlNode[] xmlNodes))
        {
          /*
           * configSections/section
           * 节点唯一的属性不可以重复
           * 剥离出唯一属性名
           */
          var idprop = GetIdPropByPath(path, node.Name);
          if (idprop == null)
          {
            //返回对应的一组node
            return GetNodeOrDefaultFromNodesGroups(nodes, node.Name, index);
          }
          var idattr = node.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.Name.Equals(idprop));
          if (idattr == null) { return null; }
          try
          {
            return xmlNodes.Single(n => n.Attributes.Cast<XmlAttribute>().Any(a => a.Name.Equals(idprop) && a.Value == idattr.Value));
          }
          catch
          {
            return null;
          }

        }
      }
      return null;
    }

    /// <summary>
    /// The path is the parent path and matching ignores case. section and sectionGroup anywhere
    /// below configSections are identified by name. add and remove directly inside appSettings are
    /// identified by key. Everything else falls back to matching by position.
    /// </summary>
    private static string GetIdPropByPath(string path, string nodeName)
    {
      if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(nodeName))
        return null;

      path = path.ToLowerInvariant();

      switch (nodeName.ToLowerInvariant())
      {
        case "section":
        case "sectiongroup":
          if (path.StartsWith("/configuration/configsections/"))
            return "name";
          break;
        case "add":
        case "remove":
          if (path.Equals("/configuration/appsettings/"))
            return "key";
          break;
        default:
          break;
      }
      return null;
    }
  }


  /// <summary>
  /// One pending pairing of a custom node with its merge counterpart and optional default
  /// counterpart, plus the slash-separated path of the parent element names.
  /// </summary>
  internal class NodeSet
  {
    internal XmlNode Custom;
    internal XmlNode Merge;
    internal XmlNode Default;
    internal string Path;
  }
}
