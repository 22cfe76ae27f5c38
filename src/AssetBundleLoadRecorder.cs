/*
 * Records the asset bundle names passed to Record into a text file beside the project's Assets
 * folder while recording is toggled on. The lazily created shared instance keeps the toggle, the
 * path and the names written so far, and Clear deletes the file and forgets those names so they
 * can be written again.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class AssetBundleLoadRecorder
{
    private bool m_record = false;
    /// <summary>
    /// Names appended since the last Clear; Record checks this list so a name is not appended twice
    /// in between.
    /// </summary>
    private List<string> m_curCtxs = new List<string>();
    private string m_recordPath = string.Empty;
    public AssetBundleLoadRecorder()
    {
        // Only the trailing Assets folder is replaced, so "Assets" elsewhere in the path stays.
        m_recordPath = Regex.Replace(Application.dataPath, "Assets$", "mini.txt");
    }

    public static AssetBundleLoadRecorder s_Instance = null;
    public static AssetBundleLoadRecorder Instance()
    {
        if (s_Instance == null)
        {
            s_Instance = new AssetBundleLoadRecorder();
        }

        return s_Instance;
    }

    /// <summary>
    /// Returns true only when recording is on, the path is set and the name was not written since
    /// the last Clear; a missing file is first created empty.
    /// </summary>
    public bool Record(string assetBundleName)
    {
        if(m_record && !string.IsNullOrEmpty(m_recordPath))
        {
            if (!File.Exists(m_recordPath))
            {
                File.Create(m_recordPath).Dispose();
            }

            if (!m_curCtxs.Contains(assetBundleName))
            {
                File.AppendAllText(m_recordPath, assetBundleName + "\n");
                m_curCtxs.Add(assetBundleName);
                return true;
            }
        }

        return false;
    }

    public string Path
    {
        get{ return m_recordPath; }
        set
        {
            m_recordPath = value;
        }
    }

    public void Clear()
    {
        if (File.Exists(m_recordPath))
        {
            File.Delete(m_recordPath);
        }

        m_curCtxs.Clear();
    }

    public void SetRecordToggle(bool value)
    {
        m_record = value;
    }

    public bool IsRecord()
    {
        return m_record;
    }
}
