/*
 * Keeps a chat conversation with an Azure OpenAI deployment as a list of messages and sends the
 * whole list on every request. The constructor stores the endpoint, key, model and deployment and
 * builds the chat client, and later calls rebuild the client if it is missing. ChatAsync adds the
 * user turn, trims the oldest messages using a token count from the model's tokenizer, streams the
 * reply and stores it. FewShotChatAsync asks a one-off question and removes its user turn
 * afterwards. LetMeAnswerItForYou seeds question and answer pairs into the same list, and
 * ResetSession empties it.
 */
using Azure.AI.OpenAI;
using Microsoft.Extensions.Logging;
using OpenAI.Chat;
using System;
using System.ClientModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Utilities;
using Utilities.Logging;

namespace JaldeDor.LLMService;

public class AzureOpenAI
{
    private const int MaxTokenLimit = 8192;
    private const int ReservedTokens = 500;

    private ChatClient _chatClient;
    /// <summary>
    /// Full conversation history in send order; the trim step removes entries from the front.
    /// </summary>
    private List<ChatMessage> _messages = new List<ChatMessage>();

    private string _apikey;

    public string ApiKey
    {
        get { return _apikey; }
        set
        {
            if (_apikey != value)
            {
                _apikey = value;
            }
        }
    }

    private string _apiurl;

    public string ApiUrl
    {
        get { return _apiurl; }
        set
        {
            if (_apiurl != value)
            {
                _apiurl = value;
            }
        }
    }

    private string _modelname;

    public string ModelName
    {
        get { return _modelname; }
        set
        {
            if (_modelname != value)
            {
                _modelname = value;
            }
        }
    }

    private string _deploymentname;

    public string DeploymentName
    {
        get { return _deploymentname; }
        set
        {
            if (_deploymentname != value)
            {
                _deploymentname = value;
            }
        }
    }

    /// <summary>
    /// InitSession is called without await, so an exception it raises (such as an invalid
    /// EndpointUrl rejected by new Uri) is captured in the ignored Task rather than thrown here;
    /// _chatClient then stays null and the next call retries.
    /// </summary>
    public AzureOpenAI(string EndpointKey, string EndpointUrl, string LLMModel, string LLMDeploymentName)
    {
        ApiKey = EndpointKey;
        ApiUrl = EndpointUrl;
        DeploymentName = LLMDeploymentName;
        ModelName = LLMModel;

        InitSession();
    }

    /// <summary>
    /// Yields exactly one string, the full reply assembled from the stream, so callers see no
    /// partial output. On failure the error is logged and whatever text arrived so far is yielded.
    /// The assistant message is stored only when the stream completes.
    /// </summary>
    public async IAsyncEnumerable<string> ChatAsync(string UserInput)
    {
        string res;

        StringBuilder ret = new StringBuilder();

        if (_chatClient == null) await InitSession();

        try
        {
            // Add user message to history
            _messages.Add(new UserChatMessage(UserInput));

            // Trim messages if token limit exceeded (e.g., 8K)
            await TrimMessagesToFitTokenLimit();

            foreach (StreamingChatCompletionUpdate response in _chatClient.CompleteChatStreaming(_messages))
            {
                // Updates with no content parts are skipped, and only the first content part of
                // each update is appended.
                if (response.ContentUpdate.Count > 0)
                {
                    ret.Append(response.ContentUpdate[0].Text);
                }
            }

            _messages.Add(new AssistantChatMessage(ret.ToString()));
        }
        catch (Exception ex)
        {
            LogHelper.Error(ex);
        }

        res = ret.ToString();

        yield return res;
    }

    /// <summary>
    /// Sends the history plus UserInput without trimming and then removes that user turn, so the
    /// reply is never stored. If the stream throws, the removal is skipped and the user message
    /// stays in history.
    /// </summary>
    public async IAsyncEnumerable<string> FewShotChatAsync(string UserInput)
    {
        string res;

        StringBuilder ret = new StringBuilder();

        if (_chatClient == null) await InitSession();

        try
        {
            // Add user message to history
            _messages.Add(new UserChatMessage(UserInput));

            foreach (StreamingChatCompletionUpdate response in _chatClient.CompleteChatStreaming(_messages))
            {
                if (response.ContentUpdate.Count > 0)
                {
                    ret.Append(response.ContentUpdate[0].Text);
                }
            }

            // Remove latest user input to prevent this from being part of the session
            _messages.RemoveAt(_messages.Count() - 1);
        }
        catch (Exception ex)
        {
            LogHelper.Error(ex);
        }

        res = ret.ToString();

        yield return res;
    }

    /// <summary>
    /// Replaces the list rather than clearing it; the chat client is kept.
    /// </summary>
    public async Task ResetSession()
    {
        _messages = new List<ChatMessage>();
    }

    /// <summary>
    /// Appends a user/assistant pair as though the model had replied with Answer, so later requests
    /// treat it as prior conversation.
    /// </summary>
    public async Task LetMeAnswerItForYou(string UserInput, string Answer)
    {
        if (_chatClient == null) await InitSession();

        if (_messages == null) _messages = new List<ChatMessage>() { new UserChatMessage(UserInput), new AssistantChatMessage(Answer) };
        else
        {
            UserChatMessage userMessage = new UserChatMessage(UserInput);
            _messages.Add(userMessage);
            AssistantChatMessage assistantMessage = new AssistantChatMessage(Answer);
            _messages.Add(assistantMessage);
        }
    }

    /// <summary>
    /// Sends a copy of the history plus a fixed probe question, leaving _messages unchanged.
    /// Returns true once the stream completes, whatever the reply text, and rethrows any failure to
    /// the caller.
    /// </summary>
    public async Task<bool> TestConnection()
    {
        try
        {
            StringBuilder ret = new StringBuilder();

            if (_chatClient == null) await InitSession();

            List<ChatMessage> probeMessages = new List<ChatMessage>(_messages) { new UserChatMessage("Are you ready? Answer only with YES or NO.") };

            foreach (StreamingChatCompletionUpdate response in _chatClient.CompleteChatStreaming(probeMessages))
            {
                if (response.ContentUpdate.Count > 0)
                {
                    ret.Append(response.ContentUpdate[0].Text);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Binds the client to the deployment name rather than ModelName and keeps any existing
    /// history.
    /// </summary>
    private async Task InitSession()
    {
        AzureOpenAIClient azureClient = new(new Uri(ApiUrl), new ApiKeyCredential(ApiKey));
        _chatClient = azureClient.GetChatClient(DeploymentName);

        if (_messages == null) _messages = new List<ChatMessage>();
    }

    /// <summary>
    /// Serializes the whole history to JSON and encodes that text with the tokenizer for ModelName.
    /// The count therefore includes the JSON structure, not only the message text. Returns 0 if
    /// creating the tokenizer or encoding fails, which ends the trim loop at once.
    /// </summary>
    private async Task<int> CountTotalTokens()
    {
        int totalTokens = 0;

        try
        {
            var tokenizer = await Microsoft.DeepDev.TokenizerBuilder.CreateByModelNameAsync(ModelName);

            string allMessages = JsonSerializer.Serialize(_messages);
            var tokens = tokenizer.Encode(allMessages, Array.Empty<string>());

            totalTokens = tokens.Count;
        }
        catch (Exception ex)
        {
            LogHelper.Error(ex);
        }

        return totalTokens;
    }

    /// <summary>
    /// With the defaults the budget is 8192 - 500 = 7692 tokens. For example, a count of 8000
    /// removes the oldest message and recounts, repeating until the count is at most 7692 or one
    /// message remains. A system message at index 0 is removed like any other message.
    /// </summary>
    private async Task TrimMessagesToFitTokenLimit(int maxTokens = 8192, int reserveTokens = 500)
    {
        int currentTokenCount = await CountTotalTokens();

        while (currentTokenCount > (maxTokens - reserveTokens) && _messages.Count > 1)
        {
            // Remove oldest message (index 0) which might be user/system
            _messages.RemoveAt(0);
            // Each recount builds the tokenizer again and serializes the whole remaining list.
            currentTokenCount = await CountTotalTokens();
        }
    }
}
