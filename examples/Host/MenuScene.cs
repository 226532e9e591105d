using System;
using System.Linq;
using BGC.UI.Dialogs;
using Pod;
using Stimuli.Pod;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The menu scene as the game's scene holds it: both calibration screens, each control on its own
/// row object, and the MenuManager. Close takes the screens down again.
/// </summary>
public class MenuScene
{
    public MenuManager Menu;
    public PodCalibrationPanel CalibrationPanel;
    public Text Instructions, ChannelText;
    public Button Continue, Cancel, View, Back;
    public Dropdown ComPort, Type, Level;
    public InputField Ip, UserName, Password;
    public Text Date;
    public RectTransform Table;
    /// <summary>
    /// The instruction text last printed by RunUntil. It starts empty, so the first non-empty
    /// instruction is always printed.
    /// </summary>
    private string shownInstructions = "";

    public MenuScene()
    {
        var calibrationObject = new GameObject("Pod Calibration Panel");
        // Creates "<name> Row" under the panel and a control object named name under that row,
        // then returns the component added to the control. Fields therefore point at the control,
        // not the row.
        T Row<T>(GameObject panel, string name) where T : Component, new()
        {
            var row = new GameObject(name + " Row");
            row.transform.SetParent(panel.transform);
            var control = new GameObject(name);
            control.transform.SetParent(row.transform);
            return control.AddComponent<T>();
        }
        Instructions = Row<Text>(calibrationObject, "Instructions");
        ChannelText = Row<Text>(calibrationObject, "Channel");
        Continue = Row<Button>(calibrationObject, "Continue");
        Cancel = Row<Button>(calibrationObject, "Cancel");
        View = Row<Button>(calibrationObject, "View");
        ComPort = Row<Dropdown>(calibrationObject, "Pod Port");
        Ip = Row<InputField>(calibrationObject, "SLM IP Address");
        UserName = Row<InputField>(calibrationObject, "SLM User Name");
        Password = Row<InputField>(calibrationObject, "SLM Password");
        // The anonymous object pairs each panel field name with the object to use. The SLM channel
        // dropdown, the clip player and the two button Text components are created here and kept
        // in no MenuScene field.
        CalibrationPanel = calibrationObject.AddComponent<PodCalibrationPanel>(new
        {
            clipPlayer = new GameObject("Clip Player").AddComponent<PodAwareClipPlayer>(),
            calibrationChannelText = ChannelText,
            instructionsText = Instructions,
            continueButton = Continue,
            continueButtonText = Continue.gameObject.AddComponent<Text>(),
            cancelButton = Cancel,
            cancelButtonText = Cancel.gameObject.AddComponent<Text>(),
            viewButton = View,
            comPortDropdown = ComPort,
            slmChannelDropdown = Row<Dropdown>(calibrationObject, "SLM Channel"),
            ipInputField = Ip,
            userNameInputField = UserName,
            passwordInputField = Password,
        });

        var viewObject = new GameObject("View Pod Calibration Panel");
        Back = Row<Button>(viewObject, "Back");
        Type = Row<Dropdown>(viewObject, "Type");
        Level = Row<Dropdown>(viewObject, "Level");
        Date = Row<Text>(viewObject, "Calibration Date");
        // A bare child of the view panel; the rows the view panel fills appear under it, and
        // PrintView reads them back by index.
        Table = (RectTransform)new GameObject("Table Content").transform;
        Table.SetParent(viewObject.transform);
        // Cells are added in the order Frequency, Left, Right. PrintView reads children 0 to 2 by
        // position, so this order decides the printed column order.
        var rowPrefab = new GameObject("Frequency Row");
        foreach (string column in new[] { "Frequency", "Left", "Right" })
        {
            var cell = new GameObject(column);
            cell.AddComponent<Text>();
            cell.transform.SetParent(rowPrefab.transform);
        }
        var viewPanel = viewObject.AddComponent<ViewPodCalibrationPanel>(new
        {
            backButton = Back,
            typeDropdown = Type,
            levelDropdown = Level,
            calibrationDateText = Date,
            tableContent = Table,
            freqRowPrefab = rowPrefab,
        });

        // Built last, because it needs both panels to exist.
        Menu = new GameObject("Menu Manager").AddComponent<MenuManager>(new
        {
            podCalibrationPanel = CalibrationPanel,
            viewPodCalibrationPanel = viewPanel,
        });
    }

    /// <summary>Steps frames, printing each new instruction, until the condition holds.</summary>
    public bool RunUntil(Func<bool> condition, double timeoutSeconds)
    {
        return Engine.RunUntil(() =>
        {
            if (Instructions.text != shownInstructions)
            {
                shownInstructions = Instructions.text;
                Console.WriteLine($"[{Time.time,7:F1} s] {shownInstructions}");
            }
            return condition();
        }, timeoutSeconds);
    }

    /// <summary>
    /// Once the screen is ready, presses Calibrate (or Validate, offered only while a calibration is
    /// stored), picks the Pod's port, then types the meter's details, as a user does; true once the
    /// screen asks for the left headphone.
    /// </summary>
    public bool Connect(bool validate, string podPort, string ip, string userName, string password)
    {
        // For validation the panel's second button stands in for Validate. If it is not
        // interactable, Connect returns false without pressing anything.
        Button start = validate ? Cancel : Continue;
        if (!RunUntil(() => Instructions.text == "Press a button to initiate calibration", 5) || !start.interactable)
            return false;
        start.Press();
        // The result is ignored: the port is chosen whether or not this instruction appeared.
        RunUntil(() => Instructions.text == "Connect Pod", 5);
        // FindIndex gives -1 when no option's text equals podPort; the caption printed next shows
        // what the dropdown then displays.
        ComPort.value = ComPort.options.FindIndex(o => o.text == podPort);
        Console.WriteLine($"Pod port: {ComPort.captionText}");
        Continue.Press();
        if (!WaitForInstructions("Connect SLM and enter IP Address", 40))
            return false;

        Ip.text = ip;
        UserName.text = userName;
        Password.text = password;
        Console.WriteLine($"SLM: {ip}, user \"{userName}\"");
        Continue.Press();
        // A dialog already showing right after Continue fails at once. Otherwise the method waits
        // up to 70 s for the left headphone prompt.
        return !ModalDialog.IsShowing && WaitForInstructions("Prepare Left (Black) headphone", 70);
    }

    /// <summary>
    /// True only when the text appeared and no dialog is showing. A dialog ends the wait early and
    /// counts as failure, and so does a timeout.
    /// </summary>
    public bool WaitForInstructions(string text, double timeoutSeconds) =>
        RunUntil(() => Instructions.text == text || ModalDialog.IsShowing, timeoutSeconds) && !ModalDialog.IsShowing;

    public void Close()
    {
        // Keeps popping while either the calibration panel or the view's Back button is still
        // active.
        while (CalibrationPanel.gameObject.activeSelf || Back.isActiveAndEnabled)
            Menu.PopWindowState();
        PodManager.Release();
    }

    public void PrintView()
    {
        Console.WriteLine($"View: {Date.text}; types [{string.Join(", ", Type.options.Select(o => o.text))}]");
        for (int type = 0; type < Type.options.Count; type++)
        {
            Type.value = type;
            // The level the view selects right after the type changes is read before any level is
            // set. That level and level 0 are printed; Distinct prints it once when the selected
            // level is already 0.
            int nearest70 = Level.value;
            foreach (int level in new[] { nearest70, 0 }.Distinct())
            {
                Level.value = level;
                Console.WriteLine($"  {Type.options[type].text} at {Level.captionText}:");
                for (int i = 0; i < Table.childCount; i++)
                {
                    Transform row = Table.GetChild(i);
                    // Inactive rows are skipped; only active rows carry current values.
                    if (row.gameObject.activeSelf)
                        Console.WriteLine("    " + string.Join(" | ", Enumerable.Range(0, 3).Select(c => row.GetChild(c).GetComponent<Text>().text)));
                }
            }
        }
    }
}

